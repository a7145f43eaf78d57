/*
 * Re-enrolls this computer or runs agent setup, and in both cases stops the "RaldeDexAgent"
 * Windows service around the agent executable's work. Re-enrollment first checks that the package
 * holds the agent executable and the credential provider DLL. It then passes four step delegates
 * to ReenrollmentWorkflow, which runs stop, enroll and start in that order and opens the owner QR
 * only if all of them succeed. Install stops the service only if it was running, and restarts it
 * even when setup fails.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
internal sealed partial class RaldeDexManager : Form, IMessageFilter
{
private async Task ConfirmReenroll()
{
if(!Confirm(ReenrollQuestion,"Enroll again",true))return;
await ReenrollDevice();
}
/// <summary>
/// Start runs even when enroll throws, so the service is not left stopped. If start also fails,
/// both errors go into one AggregateException; otherwise only the start error is rethrown. An
/// exception from stop skips every later step.
/// </summary>
private static async Task ReenrollmentWorkflow(Func<Task> stop,Func<Task> enroll,Func<Task> start,Func<Task> owner)
{
await stop();
Exception failure=null;
try{await enroll();}
catch(Exception ex){failure=ex;}
try{await start();}
catch(Exception restartFailure)
{
if(failure!=null)throw new AggregateException("Enrollment failed and the agent could not be restarted.",new[]{failure,restartFailure});
throw;
}
if(failure!=null)throw new InvalidOperationException(failure.Message,failure);
await owner();
}
private async Task ReenrollDevice(){await Work("Enroll this computer again",ReenrollCore);}
private async Task ReenrollCore()
{
string exe=Path.Combine(package,"RaldeDexWindowsAgent.exe");
if(!File.Exists(exe)||!File.Exists(Path.Combine(package,"RaldeDexCredentialProvider.dll")))
throw new FileNotFoundException("Select a complete OT Cred package containing the agent and QR renderer.");
using(var service=new ServiceController("RaldeDexAgent"))
{
service.Refresh();
await ReenrollmentWorkflow(
async delegate
{
SetActivity("Step 1 of 4: stopping the OT Cred service…",Ui.Ink);
Append("Step 1/4: Stopping the OT Cred service.");
await Task.Run(delegate
{
service.Refresh();
// A service that is still starting is waited on until Running before it is stopped; each wait
// throws if 30 seconds pass.
if(service.Status==ServiceControllerStatus.StartPending)service.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(30));
service.Refresh();
if(service.Status!=ServiceControllerStatus.Stopped)
{
// Stop is requested only when no stop is already pending; a stop already in progress is just
// waited on.
if(service.Status!=ServiceControllerStatus.StopPending)service.Stop();
service.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(30));
}
});
},
async delegate
{
SetActivity("Step 2 of 4: creating a new identity for this computer…",Ui.Ink);
Append("Step 2/4: Enrolling this computer with a new identity.");
await ProcessCommand(exe,"--reenroll");
},
async delegate
{
SetActivity("Step 3 of 4: starting the OT Cred service…",Ui.Ink);
Append("Step 3/4: Starting the OT Cred service.");
await Task.Run(delegate
{
service.Refresh();
if(service.Status!=ServiceControllerStatus.Running)
{
// Start is requested only when no start is already pending.
if(service.Status!=ServiceControllerStatus.StartPending)service.Start();
service.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(30));
}
});
},
async delegate
{
SetActivity("Step 4 of 4: scan the Owner QR with OT Auth and approve.",Ui.Ink);
Append("Step 4/4: Opening the Owner QR. Scan it with OT Auth and approve. Close the QR window when finished. Then assign users to this computer in the client portal.");
await ProcessCommand(exe,"--owner-qr");
});
}
}
private async Task InstallCore()
{
bool wasRunning=false;
using(ServiceController service=new ServiceController("RaldeDexAgent"))
{
// If the status cannot be read, the service is treated as not running.
try{wasRunning=service.Status==ServiceControllerStatus.Running;}catch(InvalidOperationException){}
Exception failure=null;
try
{
if(wasRunning)
{
await Task.Run(delegate
{
service.Stop();service.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(30));
});
}
await ProcessCommand(Path.Combine(package,"RaldeDexWindowsAgent.exe"),"--setup");
}
catch(Exception ex){failure=ex;}
if(wasRunning)
{
await Task.Run(delegate
{
service.Refresh();
// The service is restarted only if setup left it stopped.
if(service.Status==ServiceControllerStatus.Stopped)
{
service.Start();service.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(30));
}
});
}
if(failure!=null)throw new InvalidOperationException(failure.Message,failure);
}
}
private async Task Install() { await Work("Install OT Cred service",InstallCore); }
}
