// Stand-in for System.DirectoryServices.AccountManagement on the stand-in Windows machine: a
// Machine context holds the local groups of HKLM\SAM\Groups, a Domain context the users and
// groups of the joined domain, HKLM\SAM\Domain\Users and \Groups.
using System.DirectoryServices.ActiveDirectory;
using Microsoft.Win32;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1
    }

    public enum IdentityType
    {
        Name = 1
    }

    public class PrincipalContext
    {
        public PrincipalContext(ContextType contextType, string name)
        {
            ContextType = contextType;
            // An empty domain name stands for the domain that this machine is joined to.
            Name = contextType == ContextType.Domain && string.IsNullOrEmpty(name) ? Domain.GetComputerDomain().Name : name;
        }

        public ContextType ContextType { get; }

        public string Name { get; }
    }

    public abstract class Principal
    {
        public PrincipalContext Context { get; private set; }

        public string SamAccountName { get; private set; }

        public object GetUnderlyingObject()
        {
            return new DirectoryEntry("WinNT://" + Context.Name + "/" + SamAccountName);
        }

        protected static T Find<T>(PrincipalContext context, string folder, string name) where T : Principal, new()
        {
            string key = DirectoryEntry.GroupsKey;
            if (context.ContextType == ContextType.Domain)
            {
                if (!context.Name.Equals(Domain.GetComputerDomain().Name, StringComparison.OrdinalIgnoreCase)) return null;
                key = Domain.DomainKey + "\\" + folder;
            }
            else if (folder != "Groups")
            {
                // This stub never finds local users, because a Machine context only holds groups.
                // The real Machine context also finds local user accounts.
                return null;
            }
            using (RegistryKey account = Registry.LocalMachine.OpenSubKey(key + "\\" + name))
            {
                return account == null ? null : new T { Context = context, SamAccountName = name };
            }
        }
    }

    public class UserPrincipal : Principal
    {
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return Find<UserPrincipal>(context, "Users", identityValue);
        }
    }

    public class GroupPrincipal : Principal
    {
        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return Find<GroupPrincipal>(context, "Groups", identityValue);
        }
    }
}
