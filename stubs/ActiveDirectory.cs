// Stand-in for System.DirectoryServices.ActiveDirectory on the stand-in Windows machine: the
// machine is joined to the domain named by the Name value of HKLM\SAM\Domain, if any.
using Microsoft.Win32;

namespace System.DirectoryServices.ActiveDirectory
{
    public class Domain
    {
        internal const string DomainKey = @"SAM\Domain";

        private Domain(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static Domain GetComputerDomain()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DomainKey))
            {
                var name = key?.GetValue("Name") as string;
                if (string.IsNullOrEmpty(name))
                    throw new ActiveDirectoryObjectNotFoundException("Current security context is not associated with an Active Directory domain or forest.");
                return new Domain(name);
            }
        }
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message) : base(message) { }
    }
}
