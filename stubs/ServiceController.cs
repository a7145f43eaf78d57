// Stand-in for the Windows service control manager (System.ServiceProcess.ServiceController), which
// Mono does not implement. Compiled in only where the build is not on Windows; being in the global
// namespace, it takes the framework class's place there. A service is installed when its key
// HKLM\SYSTEM\CurrentControlSet\Services\NAME exists, as Windows keeps it; its state is the
// CurrentState value there. No service process runs: the OT Cred agent reads that state.
using System;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

internal sealed class ServiceController : IDisposable
{
    private readonly string name;

    public ServiceController(string name)
    {
        this.name = name;
    }

    private RegistryKey Key(bool writable)
    {
        RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name, writable);
        if (key == null) throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
        return key;
    }

    public ServiceControllerStatus Status
    {
        get { using (RegistryKey key = Key(false)) return (ServiceControllerStatus)(int)key.GetValue("CurrentState", (int)ServiceControllerStatus.Stopped); }
    }

    public void Refresh() { }

    private void Set(ServiceControllerStatus from, ServiceControllerStatus to, string refusal)
    {
        using (RegistryKey key = Key(true))
        {
            if ((ServiceControllerStatus)(int)key.GetValue("CurrentState", (int)ServiceControllerStatus.Stopped) != from)
                throw new InvalidOperationException("Cannot " + refusal + " service " + name + " on computer '.'.");
            key.SetValue("CurrentState", (int)to, RegistryValueKind.DWord);
        }
    }

    public void Start() { Set(ServiceControllerStatus.Stopped, ServiceControllerStatus.Running, "start"); }

    public void Stop() { Set(ServiceControllerStatus.Running, ServiceControllerStatus.Stopped, "stop"); }

    public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout)
    {
        DateTime end = DateTime.UtcNow + timeout;
        while (Status != desired)
        {
            if (DateTime.UtcNow > end) throw new System.ServiceProcess.TimeoutException("Time out has expired and the operation has not been completed.");
            Thread.Sleep(100);
        }
    }

    public void Dispose() { }
}
