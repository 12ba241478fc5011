// Stand-in for the Windows Firewall type library NetFwTypeLib: the interfaces and values that
// Firewall.cs and RAConfig.cs use, with nothing implementing them. Mono has no COM, so the
// firewall calls build here but do not run.
using System.Collections;

namespace NetFwTypeLib
{
    /// <summary>
    /// Each enum here has only the member that is used. The Windows type library defines more.
    /// </summary>
    public enum NET_FW_SCOPE_ { NET_FW_SCOPE_ALL = 0 }

    public enum NET_FW_IP_VERSION_ { NET_FW_IP_VERSION_ANY = 2 }

    public enum NET_FW_IP_PROTOCOL_ { NET_FW_IP_PROTOCOL_TCP = 6 }

    public enum NET_FW_PROFILE_TYPE2_ { NET_FW_PROFILE2_ALL = 0x7fffffff }

    public interface INetFwMgr
    {
        INetFwPolicy LocalPolicy { get; }
        void IsPortAllowed(string imageFileName, NET_FW_IP_VERSION_ ipVersion, int portNumber, string localAddress,
            NET_FW_IP_PROTOCOL_ ipProtocol, out object allowed, out object restricted);
    }

    public interface INetFwPolicy
    {
        INetFwProfile CurrentProfile { get; }
    }

    public interface INetFwProfile
    {
        bool FirewallEnabled { get; }
        INetFwAuthorizedApplications AuthorizedApplications { get; }
        INetFwOpenPorts GloballyOpenPorts { get; }
        IEnumerable Services { get; }
        INetFwRemoteAdminSettings RemoteAdminSettings { get; }
    }

    public interface INetFwAuthorizedApplications
    {
        void Add(INetFwAuthorizedApplication app);
    }

    public interface INetFwAuthorizedApplication
    {
        string Name { get; set; }
        string ProcessImageFileName { get; set; }
        NET_FW_SCOPE_ Scope { get; set; }
        NET_FW_IP_VERSION_ IpVersion { get; set; }
        bool Enabled { get; set; }
    }

    public interface INetFwOpenPorts
    {
        void Add(INetFwOpenPort port);
    }

    public interface INetFwOpenPort
    {
        string Name { get; set; }
        int Port { get; set; }
        NET_FW_SCOPE_ Scope { get; set; }
        NET_FW_IP_PROTOCOL_ Protocol { get; set; }
        NET_FW_IP_VERSION_ IpVersion { get; set; }
    }

    public interface INetFwService
    {
        string Name { get; }
        bool Enabled { get; set; }
    }

    public interface INetFwRemoteAdminSettings
    {
        bool Enabled { get; set; }
    }

    public interface INetFwPolicy2
    {
        IEnumerable Rules { get; }
        void EnableRuleGroup(int profileTypesBitmask, string group, bool enable);
    }

    public interface INetFwRule
    {
        string Name { get; }
        bool Enabled { get; set; }
    }
}
