using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ConfigRemoteMgmt
{
    class WinRMConfig
    {
        private static readonly string winrmServiceName = "WinRM";
        private static readonly int serviceStartTimeout = 30000;
        /// <summary>
        /// Registry key where WinRM keeps its root SDDL.
        /// </summary>
        private static readonly string winrmServiceKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\WSMAN\Service";
        /// <summary>
        /// GENERIC_READ | GENERIC_EXECUTE, GXGR in SDDL.
        /// </summary>
        private static readonly int winrmAccessMask = unchecked((int)(0x80000000 | 0x20000000));
        private static readonly string usersGroupName = "Obrotro Users";
        private static readonly string usersGroupDescription = "Members have access to all Obrotro namespaces except the actions namespace";
        private static readonly string actionsUsersGroupName = "Obrotro Actions Users";
        private static readonly string actionsUsersGroupDescription = "Members have access to the Obrotro actions namespace";

        /// <summary>
        /// Grants (removeUser false) or removes the account's WinRM access in the root SDDL. The
        /// account must be an Active Directory one, so the machine must be joined to a domain.
        /// </summary>
        private static bool SetWinRMAccess(string userOrGroupName, bool removeUser)
        {
            if (!Utils.IsDomainJoined())
            {
                Console.WriteLine("The machine is not joined to a domain");
                return false;
            }

            // An empty string means the account lookup failed, so no SDDL is written.
            string sid = Utils.GetUserOrGroupSidAsString(userOrGroupName);
            if (sid == "")
            {
                Console.WriteLine("Could not find the account " + userOrGroupName);
                return false;
            }

            string sddl = Utils.GetModifiedSDDL(winrmServiceKey, AceFlags.None, AceQualifier.AccessAllowed,
                winrmAccessMask, new SecurityIdentifier(sid), removeUser);
            // The whole modified SDDL is written back through winrm as the new RootSDDL.
            return Utils.ConfigureWinRM("set winrm/config/service @{RootSDDL=\"" + sddl + "\"}");
        }

        private static bool AddUserToGroup(string userOrGroupName, string groupName, string groupDescription)
        {
            // && stops here if the group cannot be created, so membership is never tried without
            // the group.
            return Utils.CreateLocalGroup(groupName, groupDescription) &&
                Utils.AddOrRemoveUserToGroup(userOrGroupName, groupName, false);
        }

        public static bool Configure(string userOrGroupName, bool allNamespaces)
        {
            var success = true;

            try
            {
                // The start type is set first because a disabled service cannot be started.
                Utils.SetServiceStartType(winrmServiceName, "Automatic");
                // False when the service runs already, which is no failure here.
                Utils.StartService(winrmServiceName, serviceStartTimeout);

                // A quickconfig failure marks the run failed but does not stop the account steps.
                if (!Utils.ConfigureWinRM("quickconfig -quiet")) success = false;

                // null when only /configwinrm was given.
                if (userOrGroupName != null)
                {
                    // Group membership is given only once the SDDL grant has succeeded.
                    if (!SetWinRMAccess(userOrGroupName, false))
                    {
                        success = false;
                    }
                    else
                    {
                        if (!AddUserToGroup(userOrGroupName, usersGroupName, usersGroupDescription)) success = false;
                        // The actions group is joined only with allNamespaces.
                        if (allNamespaces && !AddUserToGroup(userOrGroupName, actionsUsersGroupName, actionsUsersGroupDescription)) success = false;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception skips the remaining steps and makes the result false.
                Console.WriteLine(e.Message);
                success = false;
            }

            if (success) Console.WriteLine("WinRM configuration successful");

            return success;
        }

        public static bool RemoveWinrmUser(string userOrGroupName)
        {
            var success = true;

            try
            {
                // Group removal runs only after the SDDL entry is removed.
                if (!SetWinRMAccess(userOrGroupName, true))
                {
                    success = false;
                }
                else
                {
                    if (!Utils.AddOrRemoveUserToGroup(userOrGroupName, usersGroupName, true)) success = false;
                    // Both removals are attempted even when the first one fails.
                    if (!Utils.AddOrRemoveUserToGroup(userOrGroupName, actionsUsersGroupName, true)) success = false;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                success = false;
            }

            if (success) Console.WriteLine("WinRM user removal successful");

            return success;
        }
    }
}
