/*
 * Drives the window through its pages and buttons, one test for each job a person does with it,
 * and checks what the window shows and the snapshot it keeps. Each test passes its steps to
 * Window.Run as an async lambda. Six of the ten call Window.Ready first, and some change the
 * agent's stored answers with Window.Edit before or during the run. The expected texts come from
 * the agent in Program.cs: its Say lines, its JSON answers, and its error messages behind its "OT
 * Cred: " prefix. Because these tests share the "window" collection, xUnit never runs them in
 * parallel with each other or with RuleTests.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// One test a job, run from the window the way a person runs it.
[Collection("window")]
public class JobTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so Window.Reset runs before every test in this
    /// class.
    /// </summary>
    public JobTests() { Window.Reset(); }

    /// <summary>
    /// Clicks each overview row's button in turn, and the pill moves from "Setup not finished"
    /// through "Needs attention" to "Ready for QR sign-in". Show owner QR has to come after Start
    /// service, because the agent's --owner-qr refuses while the service is not running.
    /// </summary>
    [Fact]
    public void OverviewFollowsTheStateAndEachRowMovesItOn()
    {
        Window.Run(async w =>
        {
            Assert.Equal("Setup not finished", w.Text("statusPill"));
            await w.Click("Install");
            Assert.Equal("Needs attention", w.Text("statusPill"));
            await w.Click("Start service");
            Assert.True(w.Snap.ServiceRunning);
            await w.Click("Show owner QR");
            Assert.Equal("active", w.Snap.Enrollment);
            await w.Click("Use this during sign-in");
            Assert.Equal("Ready for QR sign-in", w.Text("statusPill"));
            // The contact line rests on the agent's lastContact, which --owner-qr has just set to
            // the current time.
            Assert.True(w.Shows("In contact with OT Cred"));
        });
    }

    /// <summary>
    /// Goes through the Set up page in its own order, then marks the device revoked to reach the
    /// failure path. With revoked true, the agent's --owner-qr throws "Device revoked. This
    /// computer must be enrolled again.", and the expected message carries that text plus the
    /// advice to enroll again.
    /// </summary>
    [Fact]
    public void SetUpInstallsLinksAndEnrollsAgain()
    {
        Window.Run(async w =>
        {
            await w.Page("Set up");
            await w.Click("Install service");
            // The agent's InstallService writes CurrentState as Stopped only when the key has
            // none, so a fresh install is installed but not running.
            Assert.True(w.Snap.ServiceInstalled && !w.Snap.ServiceRunning);
            await w.Click("Start service");
            await w.Click("Use this during sign-in");
            await w.Click("Show owner QR");
            Assert.True(w.Snap.Ready);
            await w.Click("Link status");
            Assert.Contains("\"enrollmentStatus\":\"active\"", w.Details);
            Window.Edit("revoked", true);
            await w.Click("Show owner QR");
            Assert.Equal("Owner QR failed", w.Dialogs.Last());
            Assert.Contains("OT Cred: Device revoked.", w.Messages.Last());
            Assert.EndsWith("Go to Set up › Enroll this computer again.", w.Messages.Last());
            // Re-enrolling draws a new device id, so comparing it with the id taken here shows the
            // identity was reset. The agent's --reenroll also clears revoked, which lets the later
            // owner QR step make the enrollment active again.
            string before = w.Snap.DeviceId;
            await w.Click("Enroll this computer again");
            Assert.StartsWith("Reset this computer's device identity", w.Dialogs.Last());
            Assert.Contains("Step 4/4", w.Details);
            Assert.NotEqual(before, w.Snap.DeviceId);
            Assert.Equal("active", w.Snap.Enrollment);
        });
    }

    /// <summary>
    /// The first expected line is the agent's answer to --package-update with --ui-only. It names
    /// the FileVersion of the packaged RaldeDexWindowsAgent.exe, which the test expects to be
    /// 1.0.0.0.
    /// </summary>
    [Fact]
    public void SetUpUpdatesFromThePackageFolder()
    {
        Window.Ready();
        Window.Run(async w =>
        {
            await w.Page("Set up");
            await w.Click("Update agent and Device Manager");
            Assert.Contains("Agent and Device Manager updated to 1.0.0.0.", w.Details);
            // Without --ui-only the agent also copies and registers the sign-in tile, and it ends
            // its answer with the tile line.
            await w.Click("Full update");
            Assert.Contains("sign-in tile is installed", w.Details);
            await w.Click("Choose folder…");
            Assert.Contains("Package folder: " + Window.Folder, w.Details);
        });
    }

    /// <summary>
    /// The agent's --inventory keeps accounts with uid 0 or uid 1000 up to 59999, so root (uid 0)
    /// qualifies, and the test expects it in the first row. savedPasswords is seeded with root, so
    /// the first check says yes. Forget then rewrites the list without root, and the second check
    /// says no.
    /// </summary>
    [Fact]
    public void WindowsAccountsListsChecksAndForgets()
    {
        Window.Ready();
        Window.Edit("savedPasswords", new[] { "root" });
        Window.Run(async w =>
        {
            await w.Page("Windows accounts");
            DataGridView list = w.Get<DataGridView>("accounts");
            await w.Until(() => list.Rows.Count > 0);
            Assert.Equal("root", list.Rows[0].Cells[0].Value);
            await w.Click("Check account");
            Assert.Contains("Saved Windows password: yes", w.Details);
            await w.Click("Forget saved password");
            Assert.Contains("The saved Windows password for root is forgotten.", w.Details);
            await w.Click("Check account");
            Assert.Contains("Saved Windows password: no", w.Details);
            ComboBox box = w.Get<ComboBox>("account");
            // FillAccounts gets a JSON list shaped like the --inventory answer. The guest
            // selection must survive reopening the page through ShowPage.
            w.Call("FillAccounts", "[{\"username\":\"root\"},{\"username\":\"guest\"}]");
            box.SelectedIndex = 1;
            w.Call("ShowPage", "Windows accounts", true);
            Assert.Equal("guest", box.SelectedItem);
            // With the list emptied, Check account has to stop at the window's prompt to choose an
            // account.
            box.Items.Clear();
            await w.Click("Check account");
            Assert.Equal("Choose an account first.", w.Dialogs.Last());
        });
    }

    /// <summary>
    /// An address the window rejects gives a dialog. The status lines follow the agent's
    /// --rdp-gateway answer: a non-empty gateway means enabled, and "off" clears both the gateway
    /// and the recovery value.
    /// </summary>
    [Fact]
    public void RdGatewayTurnsOnAndOff()
    {
        Window.Ready();
        Window.Run(async w =>
        {
            await w.Page("Remote access");
            // The test waits for the first "Now:" status before typing, so the page's own refresh
            // cannot overwrite the test's input.
            await w.Until(() => w.Text("rdgStatus").StartsWith("Now:"));
            w.Get<TextBox>("gatewayIps").Text = "not an address!";
            await w.Click("Turn on");
            Assert.Equal("Enter the gateway address", w.Dialogs.Last());
            w.Get<TextBox>("gatewayIps").Text = "rdg.office.example.com";
            await w.Click("Turn on");
            await w.Until(() => w.Text("rdgStatus") == "Now: sign-in through the RD Gateway for rdg.office.example.com.");
            await w.Click("Turn off");
            await w.Until(() => w.Text("rdgStatus") == "Now: remote access accepted from any client PC.");
        });
    }

    /// <summary>
    /// With no thumbprint under RDP-Tcp in the registry, the Management class serves a self-signed
    /// certificate from the machine's "Remote Desktop" store. So the page starts at Windows' own
    /// certificate, and the exported file carries that thumbprint. After "00" is written into the
    /// key, Thumbprint reports 00. The agent's --windows-rdp-certificate deletes that value, and
    /// the test waits for the thumbprint to come back to the exported one.
    /// </summary>
    [Fact]
    public void CertificateStatusExportAndWindowsOwn()
    {
        Window.Run(async w =>
        {
            await w.Page("Remote access");
            Assert.StartsWith("Now: Windows' own certificate", w.Text("rdpCertStatus"));
            string file = Path.Combine(Path.GetTempPath(), "syvano-test.cer");
            RdpCertificate.ExportCurrent(file);
            X509Certificate2 saved = new X509Certificate2(file);
            Assert.Equal(RdpCertificate.Thumbprint(), saved.Thumbprint);
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp").SetValue("SSLCertificateSHA1Hash", "00");
            Assert.Equal("00", RdpCertificate.Thumbprint());
            await w.Click("Use Windows' own certificate");
            await w.Until(() => RdpCertificate.Thumbprint() == saved.Thumbprint);
        });
    }

    [Fact]
    public void UpdatesCheckInstallAndAutomaticSwitch()
    {
        Window.Ready();
        Window.Edit("latestVersion", "1.2.0.0");
        Window.Run(async w =>
        {
            await w.Page("Updates");
            await w.Click("Check for updates");
            await w.Until(() => w.Snap.Latest == "1.2.0.0");
            Assert.True(w.Snap.UpdateAvailable && w.Snap.Installed == "1.0.0.0");
            Assert.True(w.Shows("An update is available"));
            await w.Click("Install update now");
            Assert.Contains("OT Cred 1.2.0.0 installed.", w.Details);
            await w.Until(() => w.Snap.Installed == "1.2.0.0" && w.Shows("OT Cred is up to date"));
            // RefreshStatus is called directly to show that a fresh read keeps the up-to-date
            // state.
            await (Task<bool>)w.Call("RefreshStatus", false, false);
            Assert.True(w.Snap.Installed == "1.2.0.0" && w.Shows("OT Cred is up to date"));
            // The agent reads AutomaticUpdates under HKLM\SOFTWARE\RaldeDex as off only when it
            // holds 0. A missing key or any other value counts as on.
            await w.Click("Turn automatic updates off");
            await w.Until(() => w.Snap.AutoUpdate == false && w.Shows("Off"));
            await w.Click("Turn automatic updates on");
            await w.Until(() => w.Snap.AutoUpdate == true);
        });
    }

    /// <summary>
    /// ServiceController in this program keeps the state as CurrentState in the service's registry
    /// key. It refuses to stop a service that is not Running and to start one that is not Stopped,
    /// so the clicks must come in this order.
    /// </summary>
    [Fact]
    public void HelpStopsStartsAndRestartsTheService()
    {
        Window.Ready();
        Window.Run(async w =>
        {
            await w.Page("Help");
            await w.Click("Stop");
            await w.Until(() => !w.Snap.ServiceRunning);
            // Once the service is stopped, the pill drops back to "Needs attention", as it is
            // before Start service on the overview.
            Assert.Equal("Needs attention", w.Text("statusPill"));
            await w.Click("Start");
            await w.Until(() => w.Snap.ServiceRunning);
            await w.Click("Restart service");
            await w.Until(() => w.Text("activity") == "Ready for QR sign-in.");
            // The event names root because --owner-qr records Environment.UserName as the owner.
            // Every Say line also goes to the Application log as an Information entry.
            await w.Click("Show service events");
            await w.Until(() => w.Details.Contains("[Information] The owner root approved device"));
        });
    }

    /// <summary>
    /// Calls BuildSupportFile directly with a zip path and a details text. The archive must hold
    /// each file named in the list, at least one agent log under logs/, and a status.json that
    /// shows the enrollment active.
    /// </summary>
    [Fact]
    public void SupportFileHoldsWhatItsReadmeLists()
    {
        Window.Ready();
        Window.Run(async w =>
        {
            string zip = Path.Combine(Path.GetTempPath(), "syvano-support.zip");
            string said = (string)w.Call("BuildSupportFile", zip, "details of this window");
            Assert.StartsWith("Support file saved: " + zip, said);
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                string[] names = archive.Entries.Select(e => e.FullName).ToArray();
                foreach (string listed in new[] { "README.txt", "status.json", "updates.json", "rdp-gateway.json", "windows-accounts.json", "system.txt", "service-events.txt", "device-manager.txt" })
                    Assert.Contains(listed, names);
                Assert.Contains(names, n => n.StartsWith("logs/agent-"));
                Assert.Contains("\"enrollmentStatus\":\"active\"", new StreamReader(archive.GetEntry("status.json").Open()).ReadToEnd());
            }
        });
    }

    /// <summary>
    /// Runs the window with demo: true and opens the drawer through its link handler. The Clear and
    /// Hide links are found among the drawer's controls and clicked through Click below.
    /// </summary>
    [Fact]
    public void DetailsDrawerShowsClearsAndHides()
    {
        Window.Run(async w =>
        {
            Control drawer = w.Get<Control>("detailsPanel");
            w.Call("DetailsLinkClicked", null, null);
            Assert.True(drawer.Visible);
            LinkLabel[] links = w.All(drawer).OfType<LinkLabel>().ToArray();
            w.Call("Append", "a line");
            Click(links.First(l => l.Text == "Clear"));
            // Clear must empty the details even after Append has just added a line.
            Assert.Equal("", w.Details);
            Click(links.First(l => l.Text == "Hide"));
            Assert.False(drawer.Visible);
            Assert.Equal("Show details", w.Text("detailsLink"));
        }, demo: true);
    }

    /// <summary>
    /// LinkLabel raises LinkClicked only from its protected OnLinkClicked. This helper therefore
    /// calls that method by reflection with the label's first link, as a mouse click would.
    /// </summary>
    private static void Click(LinkLabel link)
    {
        typeof(LinkLabel).GetMethod("OnLinkClicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
    }
}
