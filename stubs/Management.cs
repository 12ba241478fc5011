// Stand-in for System.Management (WMI) on the stand-in Windows machine: the one method that
// Utils.SetServiceStartType calls, Win32_Service.Name='X' ChangeStartMode, which sets the Start
// value of the service's registry key (see ServiceProcess.cs).
using System.Collections.Generic;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementPath
    {
        public string Server { get; set; }
        public string NamespacePath { get; set; }
        public string RelativePath { get; set; }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            // In this stub an unknown property name reads as null and can be set.
            // System.Management throws for both.
            get { return properties.TryGetValue(propertyName, out object value) ? value : null; }
            set { properties[propertyName] = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject, IDisposable
    {
        private static readonly string[] startModes = { "Boot", "System", "Automatic", "Manual", "Disabled" };
        private readonly ManagementPath path;

        public ManagementObject(ManagementPath path)
        {
            this.path = path;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            string[] parts = path.RelativePath.Split('\'');
            if (!parts[0].Equals("Win32_Service.Name=", StringComparison.OrdinalIgnoreCase) || methodName != "ChangeStartMode")
                throw new NotSupportedException(path.RelativePath + " " + methodName);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + parts[1], true))
            {
                if (key == null)
                    throw new InvalidOperationException("Not found: " + path.RelativePath);
                var result = new ManagementBaseObject();
                int startMode = Array.FindIndex(startModes, mode => mode.Equals(inParameters["StartMode"] as string, StringComparison.OrdinalIgnoreCase));
                // 21 is WMI's "invalid parameter"
                result["ReturnValue"] = startMode < 0 ? 21 : 0;
                if (startMode >= 0) key.SetValue("Start", startMode);
                return result;
            }
        }

        public void Dispose() { }
    }
}
