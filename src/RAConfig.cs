using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using NetFwTypeLib;

namespace ConfigRemoteMgmt
{
    class RAConfig
    {
        /// <summary>
        /// DCOM AppID of the remote assistance server whose launch and access permissions are
        /// extended.
        /// </summary>
        private static readonly string raServerGuidString = "F8FD03A6-DDD9-4C1B-84EE-58159476A0D7";
        private static readonly int remoteLaunchAndActivationMask = 21;
        private static readonly int remoteAccessMask = 5;
        private static readonly SecurityIdentifier builtinAdministratorsSid = new SecurityIdentifier("S-1-5-32-544");
        private static void SetRegistryValue(RegistryKey registryKey, string key, object value)
        {
            registryKey.SetValue(key, value);
        }

        private static bool SetRAPolicies()
        {
            bool isSuccess = false;
            Dictionary<string, int> registryPolicies;
            RegistryKey registryKey;

            // Major version above 5 uses the Remote Assistance policy key. Older systems use the
            // Terminal Server key with a smaller value set.
            if (Environment.OSVersion.Version.Major > 5)
            {
                registryKey = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Remote Assistance");
                registryPolicies = new Dictionary<string, int>
                {
                    {"fAllowFullControl", 1},
                    {"fAllowToGetHelp", 1},
                    {"fAllowUnsolicited", 1},
                    {"fAllowUnsolicitedFullControl", 1},
                    {"fUseMailto", 0},
                    {"MaxTicketExpiry", 1},
                    {"MaxTicketExpiryUnits", 1}
                };
            }
            else
            {
                registryKey = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server");
                registryPolicies = new Dictionary<string, int>
                {
                    {"AllowTSConnections", 1},
                    {"fDenyTSConnections", 0},
                    {"fAllowToGetHelp", 1}
                };
            }
            // CreateSubKey opens or creates the key, so a null here means it could not be opened.
            if (registryKey != null)
            {
                foreach (var policy in registryPolicies)
                {
                    try
                    {
                        SetRegistryValue(registryKey, policy.Key, policy.Value);
                    }
                    catch (UnauthorizedAccessException UnAEx)
                    {
                        Console.WriteLine(UnAEx.Message);
                        registryKey.Close();
                        return false;
                    }
                }
                isSuccess = true;
                registryKey.Close();
            }
            else
            {
                Console.WriteLine("Could not open RA registry key");
            }
            return isSuccess;
        }

        private static void SetRADComPermissions()
        {
            // Each call inserts a new allow ACE for the built-in Administrators group at the front
            // of the existing ACL. Repeated runs add duplicates.
            Utils.SetDComPermissions(raServerGuidString, "LaunchPermission",
                AceFlags.None, AceQualifier.AccessAllowed, remoteLaunchAndActivationMask,
                builtinAdministratorsSid);
            Utils.SetDComPermissions(raServerGuidString, "AccessPermission",
                AceFlags.None, AceQualifier.AccessAllowed, remoteAccessMask,
                builtinAdministratorsSid);
        }

        public static bool Configure()
        {
            var success = true;

            // A policy failure, such as a policy key that cannot be opened without administrative
            // rights, marks the result failed but the firewall steps still run.
            try
            {
                if (!SetRAPolicies()) success = false;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                success = false;
            }

            var firewall = new Firewall();

            try
            {
                // configure RA in Vista and Win7
                if (Environment.OSVersion.Version.Major > 5)
                {
                    SetRADComPermissions();
                }

                var sc = new System.ServiceProcess.ServiceController();
                sc.MachineName = Environment.MachineName;
                // Versions 5.1 and 5.2 use the older firewall service name; everything else uses
                // MpsSvc.
                if ((Environment.OSVersion.Version.Major == 5) && ((Environment.OSVersion.Version.Minor == 1) || (Environment.OSVersion.Version.Minor == 2)))
                {
                    sc.ServiceName = "sharedaccess";
                }
                else
                {
                    sc.ServiceName = "MpsSvc";
                }
                // Firewall rules are changed only when the firewall service is running and enabled
                // in the current profile. Otherwise this is just logged and still counts as
                // success.
                if (sc.Status.ToString() == "Running")
                {
                    Console.WriteLine("firewall service is Running");
                    if (Firewall.IsEnabled())
                    {
                        if (Environment.OSVersion.Version.Major > 5)
                        {
                            // The indirect resource string names the rule group, so the group is
                            // found whatever the display language.
                            Firewall.EnableGroupRules(@"@FirewallAPI.dll,-33002");
                        }
                        else
                        {
                            // Allow the RA rule to come through the firewall.
                            Firewall.AuthorizeApplication(Firewall.FindRemoteAssistanceRuleName(), System.Environment.SystemDirectory + "\\sessmgr.exe", NetFwTypeLib.NET_FW_SCOPE_.NET_FW_SCOPE_ALL, NetFwTypeLib.NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY);
                            // The return values are ignored; failures here are only logged and do
                            // not affect success.
                            Firewall.AuthorizeApplication("Helpsvc", @"%systemroot%\PCHEALTH\HELPCTR\Binaries\helpsvc.exe", NET_FW_SCOPE_.NET_FW_SCOPE_ALL, NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY);
                            Firewall.GloballyOpenPort("TCP 135", 135, NetFwTypeLib.NET_FW_SCOPE_.NET_FW_SCOPE_ALL, NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP, NetFwTypeLib.NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY);
                            Firewall.EnableRemoteAdministration();
                        }
                    }
                    else
                    {
                        Console.WriteLine("Firewall is not enabled");
                    }
                }
                else
                {
                    Console.WriteLine("firewall service is Not Running ");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                success = false;
            }

            if (success) Console.WriteLine("RA configuration successful");

            return success;
        }
    }
}
