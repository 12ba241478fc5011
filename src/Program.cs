using System;
using System.Text;

namespace ConfigRemoteMgmt
{
    class Program
    {

        /// <summary>
        /// Flags so several switches can be combined in one run; each switch ORs its bit into
        /// actions.
        /// </summary>
        [Flags]
        private enum ConfigAction
        {
            ActionConfigureRA = 1,
            ActionConfigureWinRM = 2,
            ActionConfigureWinRMUser = 4,
            ActionConfigureWinRMUserForAllNamespaces = 8,
            ActionConfigureWinRMRemoveUserFromAllNamespaces = 16 
        }

        private static ConfigAction actions;
        private static string UserOrGroupName;
        
        private static bool ParseArgs(string[] args)
        {
            string previousParam = "";
            bool InvalidInput = false;

            foreach (string arg in args)
            {
                switch (arg.ToLowerInvariant())
                {
                    case "/all":
                        actions |= ConfigAction.ActionConfigureWinRMUserForAllNamespaces;
                        break;
                    case "/configra":
                        actions |= ConfigAction.ActionConfigureRA;
                        break;
                    case "/configwinrm":
                        actions |= ConfigAction.ActionConfigureWinRM;
                        break;
                    case "/configwinrmuser":
                        // /configwinrmuser implies /configwinrm, so Main runs WinRM setup with the
                        // user.
                        actions |= ConfigAction.ActionConfigureWinRM | ConfigAction.ActionConfigureWinRMUser;
                        break;
                    case "/removewinrmuser":
                        actions |= ConfigAction.ActionConfigureWinRMRemoveUserFromAllNamespaces;
                        break;
                    default:
                        // A bare value is accepted only right after /configwinrmuser or
                        // /removewinrmuser. Anything else, including a second bare value, marks
                        // the input invalid.
                        if (previousParam == "/configwinrmuser" || previousParam == "/removewinrmuser")
                        {
                            // The switch values are already handled by the cases above, since the
                            // switch is lowercased. So this check compares only the raw argument.
                            if (arg != "/configra" && arg != "/configwinrm")
                            {
                                UserOrGroupName = arg;
                                break;
                            }
                        }
                        InvalidInput = true;
                        break;

                }
                // Lowercased so the comparison above matches switches given in any case.
                previousParam = arg.ToLowerInvariant();
            }

            // Any unknown argument, or no action at all, shows help and exits with 1.
            if (InvalidInput || (actions <= 0))
            {
                ShowHelp();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns 0 only if every requested step succeeded. Steps run in order: remote assistance,
        /// then WinRM setup, then user removal. A failing step does not stop later ones.
        /// </summary>
        private static int Main(string[] args)
        {
            var success = true;

            try
            {
                if (!ParseArgs(args))
                {
                    return 1;
                }

                if ((actions & ConfigAction.ActionConfigureRA) == ConfigAction.ActionConfigureRA)
                {
                    if (!RAConfig.Configure())
                    {
                        success = false;
                    }
                }

                if ((actions & ConfigAction.ActionConfigureWinRM) == ConfigAction.ActionConfigureWinRM)
                {
                    // UserOrGroupName stays null when only /configwinrm was given.
                    if (!WinRMConfig.Configure(UserOrGroupName, IsUserNeedsTobeConfiguredForAllNamespaces()))
                    {
                        success = false;
                    }
                }

                // /all on its own sets a flag that no branch acts on, so it only matters together
                // with /configwinrmuser.
                if ((actions & ConfigAction.ActionConfigureWinRMRemoveUserFromAllNamespaces) == ConfigAction.ActionConfigureWinRMRemoveUserFromAllNamespaces)
                {
                    if (!WinRMConfig.RemoveWinrmUser(UserOrGroupName))
                    {
                        success = false;
                    }
                }
            }
            catch (Exception Ex)
            {
                Console.WriteLine(Ex);
                success = false;
            }
            return success ? 0 : 1;
        }

        private static bool IsUserNeedsTobeConfiguredForAllNamespaces()
        {
            return (actions & ConfigAction.ActionConfigureWinRMUserForAllNamespaces) == ConfigAction.ActionConfigureWinRMUserForAllNamespaces;
        }

        private static void ShowHelp()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("\nUsage: ConfigRemoteMgmt.exe [ /configra ] [/configwinrm] " +
                Environment.NewLine + "\t\t [/configwinrmuser <domain\\username>] " +
                Environment.NewLine + "\t\t [/configwinrmuser <domain\\username> /all]");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("Options:");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("/configra - configures remote assistance on the machine.");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("/configwinrm - configures Windows Remote Management (WinRM) on the machine.");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("/configwinrmuser <domain\\username> - configures Windows Remote Management (WinRM) on the machine and grants permissions to all Obrotro namespaces except actions namespace to an Active Directory security group, user, or computer account.");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("/configwinrmuser <domain\\username> /all - configures Windows Remote Management (WinRM) on the machine and grants permissions on all Obrotro namespaces to an Active Directory security group, user, or computer account.");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("/removewinrmuser <domain\\username> - removes permissions on all Obrotro namespaces to an Active Directory security group, user, or computer account.");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("Press any key to continue !!!");
            Console.WriteLine(sb.ToString());

            // Blocks for a keypress, so an unattended run with bad arguments waits here.
            Console.ReadKey();
        }
    }
}
