// Stand-in for System.ServiceProcess: the service manager of the stand-in Windows machine. A
// service is the registry key HKLM\SYSTEM\CurrentControlSet\Services\<name>; Start is Windows'
// own start type (2 Automatic, 3 Manual, 4 Disabled) and Status the stand-in's own
// ServiceControllerStatus number.
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        public ServiceController() { }

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string MachineName { get; set; }

        public string ServiceName { get; set; }

        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey key = OpenService(false))
                {
                    return (ServiceControllerStatus)(int)key.GetValue("Status", (int)ServiceControllerStatus.Stopped);
                }
            }
        }

        public void Start()
        {
            using (RegistryKey key = OpenService(true))
            {
                if ((int)key.GetValue("Start", 3) == 4)
                    throw new InvalidOperationException("Cannot start service " + ServiceName + ": it is disabled.");
                if ((int)key.GetValue("Status", (int)ServiceControllerStatus.Stopped) != (int)ServiceControllerStatus.Stopped)
                    throw new InvalidOperationException("Cannot start service " + ServiceName + ": an instance of the service is already running.");
                key.SetValue("Status", (int)ServiceControllerStatus.Running);
            }
        }

        public void Stop()
        {
            using (RegistryKey key = OpenService(true))
            {
                key.SetValue("Status", (int)ServiceControllerStatus.Stopped);
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            // This stub checks once and throws at once. The real WaitForStatus polls until the
            // status is reached or the timeout passes.
            if (Status != desiredStatus)
                throw new TimeoutException("Service " + ServiceName + " did not reach " + desiredStatus + " in " + timeout + ".");
        }

        public void Refresh() { }

        public void Dispose() { }

        private RegistryKey OpenService(bool writable)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName, writable);
            if (key == null)
                throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '" + (MachineName ?? ".") + "'.");
            return key;
        }
    }
}
