/*
 * Handles the agent service and the account list for the form, and writes a support zip.
 * ControlService and Inventory run through Work and ProcessCommand. RefreshWindowsAccounts runs
 * the same inventory quietly and clears accountsLoaded on any failure. CollectSupport asks for a
 * path, builds the file off the UI thread, then offers to show it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class RaldeDexManager : Form, IMessageFilter {
	/// <summary>
	/// "Stop" skips the start step and "Start" skips the stop step. Any other action stops and then
	/// starts. Refresh reloads the status after a stop, so the start check sees the current state.
	/// </summary>
	private async Task ControlService(string action) { await Work(action + " OT Cred service", async delegate { await Task.Run(delegate { using (ServiceController c=new ServiceController("RaldeDexAgent")) { if (action!="Start" && c.Status!=ServiceControllerStatus.Stopped) {c.Stop(); c.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(30));} c.Refresh(); if (action!="Stop" && c.Status!=ServiceControllerStatus.Running) {c.Start(); c.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(30));}}}); }); }
	private async Task Inventory() { string text=await ProcessCommand(Path.Combine(package,"RaldeDexWindowsAgent.exe"),"--inventory"); FillAccounts(text); Append(account.Items.Count+" account(s) found."); }

	private async Task RefreshWindowsAccounts() {
		string exe = Path.Combine(package, "RaldeDexWindowsAgent.exe");
		string text = null;
		int code = -1;
		await Task.Run(delegate { code = RunQuiet(exe, "--inventory", out text); });
		// The form may have closed while the agent ran, so controls are left alone.
		if (IsDisposed) { return; }
		if (code == 0) {
			// A nonzero exit or a parse exception marks the accounts as not loaded instead of
			// throwing.
			try { FillAccounts(text); } catch (Exception) { accountsLoaded = false; }
		} else {
			accountsLoaded = false;
		}
	}

	private async void CollectSupport() {
		if (busy) { return; }
		string path;
		using (SaveFileDialog d = new SaveFileDialog()) { d.Title = "Save support file"; d.Filter = "Zip file (*.zip)|*.zip"; d.FileName = "RaldeDex-support-" + Environment.MachineName + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".zip"; d.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); if (d.ShowDialog(this) != DialogResult.OK) { return; } path = d.FileName; }
		bool done = false;
		// The log text is read here on the UI thread, because BuildSupportFile runs on a worker
		// thread.
		string details = output.Text;
		await Work("Create support file", async delegate {
			string message = await Task.Run<string>(delegate { return BuildSupportFile(path,details); });
			Append(message);
			done = true;
		});
		// done stays false if building the file threw before it was set, so no dialog appears
		// then.
		if (done && UiDialog.Show(this,"Support file saved",path+"\n\nSend it to cred.support@vendor.example. It contains OT Cred's logs, status and settings for this computer, and no passwords, keys or device tokens.",UiDialog.Tone.Info,"Show in folder","Close")) { try { Process.Start("explorer.exe","/select,\""+path+"\""); } catch (Exception) {} }
	}
}
