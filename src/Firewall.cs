using System;
using System.Collections.Generic;
using NetFwTypeLib;
using Microsoft.Win32;

namespace ConfigRemoteMgmt
{
    /// <summary>
    /// Thin wrappers over the Windows Firewall COM objects. Each call creates fresh COM instances,
    /// so no state is kept between calls.
    /// </summary>
    class Firewall
    {
        private const string CLSID_FIREWALL_MANAGER = "{304CE942-6E39-40D8-943A-B913C40C9CD4}";
        private const string PROGID_AUTHORIZED_APPLICATION = "HNetCfg.FwAuthorizedApplication";
        private const string PROGID_OPEN_PORT = "HNetCfg.FWOpenPort";
        private const string PROGID_POLICY2 = "HNetCfg.FwPolicy2"; 

        private static INetFwMgr GetFirewallManager()
        {
            Type objectType = Type.GetTypeFromCLSID(new Guid(CLSID_FIREWALL_MANAGER));
            return Activator.CreateInstance(objectType) as NetFwTypeLib.INetFwMgr;
        }

        public static bool IsEnabled()
        {
            var manager = GetFirewallManager();
            
            // Reads only the currently active profile, so a firewall that is off here may still be
            // on in another profile.
            return manager.LocalPolicy.CurrentProfile.FirewallEnabled;
        }
        
        public static bool AuthorizeApplication(String title, String applicationPath,
                                            NET_FW_SCOPE_ scope, NET_FW_IP_VERSION_ ipVersion)
        {
            // Failures while setting up or adding the entry are logged and reported as false
            // rather than thrown. A failure creating the COM object above the try is not caught
            // here.
            bool authorized = true;
            Type type = Type.GetTypeFromProgID(PROGID_AUTHORIZED_APPLICATION);
            INetFwAuthorizedApplication auth = Activator.CreateInstance(type) as INetFwAuthorizedApplication;
            var manager = GetFirewallManager();

            try
            {
                auth.Name = title;
                auth.ProcessImageFileName = applicationPath;
                auth.Scope = scope;
                auth.IpVersion = ipVersion;
                auth.Enabled = true;

                // Adding to the current profile only, so the authorization does not carry over
                // when the machine switches profile.
                manager.LocalPolicy.CurrentProfile.AuthorizedApplications.Add(auth);
            }
            catch (Exception ex)
            {
                Console.WriteLine("AuthorizeApplication Exception: " + ex.Message);
                authorized = false;
            }

            return authorized;
        }

        public static bool GloballyOpenPort(String title, int portNo, NET_FW_SCOPE_ scope,
                                        NET_FW_IP_PROTOCOL_ protocol, NET_FW_IP_VERSION_ ipVersion)
        {
            bool opened = true;
            INetFwOpenPort port;

            Type type = Type.GetTypeFromProgID(PROGID_OPEN_PORT);


            port = Activator.CreateInstance(type) as NetFwTypeLib.INetFwOpenPort;
            var manager = GetFirewallManager();

            try
            {
                port.Name = title;
                port.Port = portNo;
                port.Scope = scope;
                port.Protocol = protocol;
                port.IpVersion = ipVersion;

                // The port is opened in the current profile only, using the given scope and
                // protocol.
                manager.LocalPolicy.CurrentProfile.GloballyOpenPorts.Add(port);
            }
            catch (Exception ex)
            {
                Console.WriteLine("GloballyOpenPort Exception: " + ex.Message);
                opened = false;
            }

            return opened;
        }

        /// <summary>
        /// Matches by name prefix, so every rule whose name begins with ruleName is enabled. An
        /// empty ruleName enables all rules. Rules are never disabled here.
        /// </summary>
        public static void EnableRules(String ruleName)
        {
            var manager1 = GetFirewallManager();

            Type type = Type.GetTypeFromProgID(PROGID_POLICY2);
            INetFwPolicy2 firewallPolicy2 = Activator.CreateInstance(type) as INetFwPolicy2;

            var rules = firewallPolicy2.Rules;

            foreach (INetFwRule available_rule in rules)
            {
                if(available_rule.Name.StartsWith(ruleName))
                {
                    available_rule.Enabled = true;
                }
            }
        }

        public static bool EnableGroupRules(String groupName)
        {
            bool enabled = true;

            Type type = Type.GetTypeFromProgID(PROGID_POLICY2);

            INetFwPolicy2 firewallPolicy2 = Activator.CreateInstance(type) as INetFwPolicy2;

            try
            {
                // Enables the group in all profiles at once, unlike the methods above that touch
                // only the current profile.
                firewallPolicy2.EnableRuleGroup((int) NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL, groupName, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("EnableGroupRules Exception: " + ex.Message);
                enabled = false;
            }

            return enabled;
        }

        /// <summary>
        /// Returns true if at least one service with exactly this name was found and enabled.
        /// Duplicate names are all enabled.
        /// </summary>
        public static bool AuthorizeService(string name)
        {
            var manager = GetFirewallManager();

            var services = manager.LocalPolicy.CurrentProfile.Services;

            var authorized = false;
            foreach (INetFwService service in services)
            {
                if (service.Name == name)
                {
                    service.Enabled = true;
                    authorized = true;
                }
            }

            return authorized;
        }

        public static bool IsPortAllowed(int port)
        {
            object term;
            object pRestricted;

            var manager = GetFirewallManager();
            manager.IsPortAllowed(null, NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY, port, null, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP, out term, out pRestricted);
            // Only the allowed flag is returned; the restricted output is ignored. The check is
            // for TCP on any IP version.
            return (bool)term;
        }

        public static bool EnableRemoteAdministration()
        {
            var manager = GetFirewallManager();
            manager.LocalPolicy.CurrentProfile.RemoteAdminSettings.Enabled = true;
            // Always returns true. A COM failure surfaces as an exception rather than false.
            return true;
        }

        /// <summary>
        /// Falls back to "Remote Assistance" when the registry key or value is missing or cannot be
        /// read.
        /// </summary>
        public static string FindRemoteAssistanceRuleName()
        {
            const string key_path = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\DomainProfile\AuthorizedApplications\List";
            string value = string.Empty;

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(key_path))
                {
                    if (key != null)
                    {
                        // The entry is looked up first under the unexpanded %windir% path, then
                        // under the expanded system directory path.
                        value = (string)key.GetValue("%windir%\\system32\\sessmgr.exe");
                        if (value == null)
                        {
                            value = (string)key.GetValue(Environment.SystemDirectory + "\\sessmgr.exe");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("FindRemoteAssistanceRuleName Exception: " + ex.Message);
            }

            string name = "Remote Assistance";
            if (value != null)
            {
                // Takes the text after the last ':' as the rule name; a value with no ':' keeps
                // the default name.
                int delimiter = value.LastIndexOf(':');
                if (delimiter != -1)
                {
                    name = value.Substring(delimiter + 1);
                }
            }
            return name;

        }
    }
}
