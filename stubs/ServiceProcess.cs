// Stand-in for System.ServiceProcess (the service control manager), which throws
// NotImplementedException under Mono. A service is the Win32_Service instance of that name in the
// machine file (see MachineFile.cs): State is Running or Stopped.
using System;
using System.Linq;
using System.Management;
using System.Threading;

namespace System.ServiceProcess
{
    /// <summary>
    /// Only Stopped and Running exist here; the library's enum also has the pending and paused
    /// states.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    public class ServiceController : IDisposable
    {
        private readonly string _name;

        public ServiceController(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Re-read from the machine file on every access, whereas the library caches Status until
        /// Refresh is called.
        /// </summary>
        public ServiceControllerStatus Status =>
            (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), Service()["State"]?.ToString(), true);

        /// <summary>The service manager refuses to start a disabled service.</summary>
        public void Start()
        {
            var service = Service();
            if (string.Equals(service["StartMode"]?.ToString(), "Disabled", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"无法启动已禁用的服务 {_name}");
            service.Put("State", "Running");
        }

        public void Stop() => Service().Put("State", "Stopped");

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException($"服务 {_name} 未在规定时间内达到 {desiredStatus} 状态");
                Thread.Sleep(250);
            }
        }

        private ManagementObject Service()
        {
            using (var searcher = new ManagementObjectSearcher(
                $"SELECT * FROM Win32_Service WHERE Name = '{_name.Replace("\\", "\\\\").Replace("'", "\\'")}'"))
            {
                return searcher.Get().Cast<ManagementObject>().FirstOrDefault()
                    ?? throw new InvalidOperationException($"找不到服务 {_name}");
            }
        }

        public void Dispose()
        {
        }
    }
}
