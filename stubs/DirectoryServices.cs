// Stand-in for System.DirectoryServices' WinNT provider on the stand-in Windows machine: the
// computer WinNT://<machine>,Computer and its local groups, WinNT://<machine>/<group>, kept
// under HKLM\SAM\Groups\<group> (Description; Members, a multi-string of member paths). It fails
// as Windows does, with the same COM error codes.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        internal const string GroupsKey = @"SAM\Groups";
        private bool isNew;

        public DirectoryEntry(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public DirectoryEntries Children => new DirectoryEntries(this);

        public PropertyCollection Properties { get; } = new PropertyCollection();

        private string Name => Path.Substring(Path.LastIndexOf('/') + 1);

        internal static DirectoryEntry NewGroup(string path)
        {
            return new DirectoryEntry(path) { isNew = true };
        }

        public void CommitChanges()
        {
            if (isNew && Registry.LocalMachine.OpenSubKey(GroupsKey + "\\" + Name) != null)
                throw new COMException("The specified local group already exists.", unchecked((int)0x80070563));
            using (RegistryKey group = Registry.LocalMachine.CreateSubKey(GroupsKey + "\\" + Name))
            {
                if (isNew) group.SetValue("Members", new string[0], RegistryValueKind.MultiString);
                if (Properties["description"].Count > 0) group.SetValue("Description", Properties["description"][0]);
            }
            isNew = false;
        }

        public object Invoke(string methodName, params object[] args)
        {
            string member = (string)args[0];
            using (RegistryKey group = Registry.LocalMachine.OpenSubKey(GroupsKey + "\\" + Name, true))
            {
                var members = new List<string>((string[])group.GetValue("Members", new string[0]));
                int index = members.FindIndex(m => m.Equals(member, StringComparison.OrdinalIgnoreCase));
                if (methodName == "Add")
                {
                    if (index >= 0)
                        throw new TargetInvocationException(new COMException("The specified account name is already a member of the group.", unchecked((int)0x80070562)));
                    members.Add(member);
                }
                else if (methodName == "Remove")
                {
                    if (index < 0)
                        throw new TargetInvocationException(new COMException("The specified account name is not a member of the group.", unchecked((int)0x80070561)));
                    members.RemoveAt(index);
                }
                else
                {
                    // Only Add and Remove are handled, and any other name throws. The real entry
                    // passes every method on to the ADSI object.
                    throw new NotSupportedException(methodName);
                }
                group.SetValue("Members", members.ToArray(), RegistryValueKind.MultiString);
            }
            return null;
        }

        public void Close() { }

        public void Dispose() { }
    }

    public class DirectoryEntries
    {
        private readonly DirectoryEntry computer;

        internal DirectoryEntries(DirectoryEntry computer)
        {
            this.computer = computer;
        }

        private string ChildPath(string name) => computer.Path.Split(',')[0] + "/" + name;

        public DirectoryEntry Add(string name, string schemaClassName)
        {
            // The schema class is ignored here and every new child is a group. The real provider
            // creates an object of the given class.
            return DirectoryEntry.NewGroup(ChildPath(name));
        }

        public DirectoryEntry Find(string name, string schemaClassName)
        {
            if (Registry.LocalMachine.OpenSubKey(DirectoryEntry.GroupsKey + "\\" + name) == null)
                throw new COMException("The group name could not be found.", unchecked((int)0x800708AC));
            return new DirectoryEntry(ChildPath(name));
        }
    }

    public class PropertyCollection
    {
        private readonly Dictionary<string, PropertyValueCollection> properties = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                if (!properties.ContainsKey(propertyName)) properties[propertyName] = new PropertyValueCollection();
                return properties[propertyName];
            }
        }
    }

    public class PropertyValueCollection : List<object> { }
}
