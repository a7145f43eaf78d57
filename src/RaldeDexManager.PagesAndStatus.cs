/*
 * Builds the Remote access, Updates and Help pages of the manager window, and gathers the health
 * snapshot behind its status display. Page builders assemble cards from helper controls and attach
 * async button handlers. Outside demo mode, these handlers move blocking work (registry, firewall,
 * certificate store, service control, agent process) onto Task.Run and then repaint. Gather runs
 * off the UI thread, reading the service controller, the 64-bit registry, queued file renames and
 * the agent's JSON output. RefreshStatus keeps the result in the shared snap field, repaints the
 * header pill through ApplySnapshot, and rebuilds the current page only when the snapshot's
 * Signature changed. Certificate creation is bracketed by RdpCertificate.Begin and End, and on
 * cancellation it calls Restore.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed partial class RaldeDexManager : Form, IMessageFilter {
    /// <summary>
    /// Builds a two-column list: a fixed marker column (26 scaled units for numbers, 20 for
    /// bullets) and a text column that takes the remaining width. Markers and paragraphs are added
    /// alternately, so with ColumnCount 2 the table flows each pair into one row. An empty array
    /// gives an empty panel that still keeps its bottom margin.
    /// </summary>
    Control MarkedList(string[] items, bool numbered, Color color) {
        var p = new TableLayoutPanel { ColumnCount = 2, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Ui.P(0, 0, 0, 10), BackColor = Ui.Card, Tag = "fill" };
        p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.S(numbered ? 26 : 20)));
        p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        for (int i = 0; i < items.Length; i++) {
            // Numbered markers come from the index plus one, so items read "1.", "2.", "3." and so
            // on. Unnumbered lists use a bullet in the muted colour instead.
            p.Controls.Add(new Label { Text = numbered ? (i + 1) + "." : "•", AutoSize = true,
                Font = numbered ? Ui.Semi(10f) : Ui.Body, ForeColor = numbered ? Ui.Blue : Ui.Muted,
                Margin = Ui.P(2, 0, 0, 8), UseMnemonic = false });
            // The list style is passed as the paragraph's tag. The margin is then overwritten so
            // each item's bottom gap of 8 matches its marker's bottom margin of 8.
            var l = Paragraph(items[i], color, numbered ? "numbered" : "bullet");
            l.Margin = Ui.P(0, 0, 0, 8);
            p.Controls.Add(l);
        }
        return p;
    }

    /// <summary>
    /// Copies a single selected grid row into the account combo box. The first cell's text is
    /// selected only when the combo already contains it. Selecting several rows, a null cell or an
    /// unknown name leaves the combo unchanged.
    /// </summary>
    void AccountRowSelected(object sender, EventArgs e) {
        if (accounts.SelectedRows.Count == 1) {
            object v = accounts.SelectedRows[0].Cells[0].Value;
            if (v != null && account.Items.Contains(v.ToString())) account.SelectedItem = v.ToString();
        }
    }

    // --- pages --------------------------------------------------------------------------------

    void RemotePage() {
        PageHeader("Remote access", "Only needed when people connect to this computer with Remote Desktop from outside, through your company's OT Cred RD Gateway.");

        // Revealed by the link below.
        recoveryLabel.Visible = recoveryIps.Visible = recoveryIps.TextLength > 0;

        var add = new LinkLabel {
            Text = "Add a recovery admin PC…", AutoSize = true, Font = Ui.Body,
            Margin = Ui.P(0, 4, 0, 8), LinkColor = Ui.Blue, ActiveLinkColor = Ui.BlueDown,
            LinkBehavior = LinkBehavior.HoverUnderline, Tag = "fill" };
        // Toggles the label and the field together, based on the field's current visibility.
        // FitCards then re-lays the cards because this card's height changes.
        add.LinkClicked += (s, e) => { recoveryLabel.Visible = recoveryIps.Visible = !recoveryIps.Visible; FitCards(); };
        Card("Sign-in through the RD Gateway",
            "When this is on, Remote Desktop to this computer is accepted only from the gateway, and the OT Cred QR appears inside the remote session.\n\n" +
            "Enter the gateway address shown on the Start page of RD Gateway Manager. A recovery admin PC (optional) can still connect directly if the gateway is down.",
            new Label { Text = "RD Gateway address", AutoSize = true, Font = Ui.Body, ForeColor = Ui.Ink, Margin = Ui.P(0, 9, 10, 0) },
            gatewayIps, Button("Turn on", async () => {
                // Demo mode only rewrites the status line; no firewall or registry setting is
                // touched.
                if (demo) { rdgStatus.Text = "Now: sign-in through the RD Gateway for rdg.office.example.com."; return; }
                // The checks run in a fixed order (address format, then sign-in mode, then setup
                // state). Each failure shows a message and returns before any system change is
                // made.
                if (!ValidIps(gatewayIps.Text)) { Tell("Enter the gateway address\n\nA name like rdg.office.example.com or an address like 10.0.0.5 (separate several with a comma)."); return; }
                // A true result from PasswordlessClassicLogon is treated as the sign-in option not
                // being turned on, so the gateway rule is refused.
                if (WindowsUsers.PasswordlessClassicLogon()) { Tell("Turn OT Cred sign-in on for this computer first\n\nOverview › Set up › Use this during sign-in."); return; }
                if (IncompleteEnrollment() || !Ready()) { Tell("Finish OT Cred setup first\n\nEvery line on Overview needs to be green: restart Windows, enroll the computer, ask an administrator to assign it."); return; }
                bool restart;
                // The text boxes are read into locals on the UI thread, because the Task.Run
                // lambda runs on a worker thread and must not touch WinForms controls.
                string gateway = gatewayIps.Text, recovery = recoveryIps.Text;
                // Enable returns whether Windows must restart. Any exception is shown as its
                // message and ends the handler before the status is re-read.
                try { restart = await Task.Run(() => RdgAccess.Enable(gateway, recovery)); } catch (Exception ex) { Tell(ex.Message); return; }
                // The status line is refreshed before Restart is called, so the card already shows
                // the new rule when the restart prompt appears.
                await ShowGatewayStatus();
                if (restart) Restart("access through the RD Gateway is now on");
            }, true),
            Button("Turn off", async () => {
                if (demo) { rdgStatus.Text = "Now: remote access accepted from any client PC."; return; }
                bool restart;
                // Disable follows the same pattern as Turn on: worker thread, message on failure,
                // then status and an optional restart.
                try { restart = await Task.Run(() => RdgAccess.Disable()); } catch (Exception ex) { Tell(ex.Message); return; }
                await ShowGatewayStatus();
                if (restart) Restart("the Remote Access rule is back on");
            }),
            add, recoveryLabel, recoveryIps, rdgStatus);
        // Fills the gateway status when the page is built. The returned task is not awaited, so
        // the page finishes building while the query runs and the text changes later.
        ShowGatewayStatus();

        Card("Certificate for Remote Desktop",
            "When people connect by name (for example through the RD Gateway), Remote Desktop must show a certificate the client PC trusts for that name, or the connection is refused. " +
            "Pick one way:",
            MarkedList(new[] {
                "Client PCs without internet: click Create certificate, then install the saved .cer file once on each client PC.",
                "Company certificate: click Choose company certificate and select a .pem file (with its private key) or a .pfx file. The client PCs must be able to check it online." }, false, Ui.Muted),
            createButton = Button("Create certificate", CreateOwnCertificate, true),
            Button("Save certificate for clients…", SaveCertificateForClients),
            Button("Choose company certificate…", UseCompanyCertificate),
            Button("Use Windows' own certificate", async () => {
                if (demo) { rdpCertStatus.Text = "Now: Windows uses its own automatic certificate."; return; }
                bool restart;
                // UseWindowsGenerated runs on a worker thread and reports whether a restart is
                // needed. The status line is re-read synchronously afterwards.
                try { restart = await Task.Run(() => RdpCertificate.UseWindowsGenerated()); } catch (Exception ex) { Tell(ex.Message); return; }
                ShowRdpCertificateStatus();
                if (restart) Restart("the automatic certificate is back");
            }),
            rdpCertStatus);
        // Shows the current Remote Desktop certificate as soon as the page is built.
        ShowRdpCertificateStatus();
    }

    void UpdatesPage() {
        PageHeader("Updates", "OT Cred keeps itself up to date. Only installers signed by Gartavo Technologies and newer than this version are installed.");

        Control body;
        Color stripe = Color.Empty;
        string title = "Version";
        // Version rows are shown only when a snapshot exists and its installed version was read,
        // which happens only when Gather ran with updates true. Otherwise the card keeps an empty
        // stripe and the plain title "Version".
        if (snap == null || snap.Installed.Length == 0) {
            body = Paragraph("Version information is not available yet. Click Check for updates.", Ui.Muted, "fill");
        } else {
            var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Ui.P(0, 0, 0, 14), BackColor = Ui.Card, Tag = "fill" };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // When no latest version was read, the agent's detail line is appended. For example,
            // Latest "" with UpdateDetail "no connection" shows "unknown (no connection)".
            string latest = snap.Latest.Length > 0 ? snap.Latest : "unknown" + (snap.UpdateDetail.Length > 0 ? " (" + snap.UpdateDetail + ")" : "");
            // Each row is a label/value pair laid into the two columns. AutoUpdate is a nullable
            // bool, so null prints "unknown".
            foreach (string[] row in new[] { new[] { "Installed", snap.Installed }, new[] { "Latest", latest }, new[] { "Automatic updates", snap.AutoUpdate == true ? "On" : snap.AutoUpdate == false ? "Off" : "unknown" } }) {
                grid.Controls.Add(new Label { Text = row[0], AutoSize = true, Font = Ui.Body, ForeColor = Ui.Muted, Margin = Ui.P(0, 0, 24, 6), UseMnemonic = false });
                grid.Controls.Add(new Label { Text = row[1], AutoSize = true, Font = Ui.Semi(10f), ForeColor = Ui.Ink, Margin = Ui.P(0, 0, 0, 6), UseMnemonic = false });
            }
            body = grid;
            // The card stripe and title follow UpdateAvailable: amber with an update title, or
            // green with an up-to-date title.
            stripe = snap.UpdateAvailable ? Ui.AmberMark : Ui.GreenMark;
            title = snap.UpdateAvailable ? "An update is available" : "OT Cred is up to date";
        }
        // An unknown latest version leaves upToDate false, so the Install button stays visible
        // whenever the check could not confirm the version. The button is styled as primary only
        // when an update is pending.
        bool pending = snap != null && snap.UpdateAvailable;
        bool upToDate = snap != null && snap.Latest.Length > 0 && !pending;
        Card(stripe, title, null,
            body, upToDate ? null : Button("Install update now", async () => {
                // Demo mode only logs what would have happened.
                if (demo) { Append("Demo mode: OT Cred would have installed the latest update."); return; }
                if (Confirm("Install the OT Cred update now?", "The update is downloaded and verified, then installed. This takes a few seconds and the sign-in tile is unavailable during it.", "Install", false) != DialogResult.OK) return;
                // Runs the package's install step, then re-reads status including the version
                // check.
                await Run(package, "install", "OT Cred update installed. Reopening status…", false);
                await RefreshStatus(false, true);
                // Overwrites the activity line that RefreshStatus just set with an amber hint
                // about installing manually or re-enabling automatic updates.
                SetActivity("Install an update yourself with install.bat from a new package (or turn automatic updates back on).", Ui.Amber);
            }, pending),
            Button("Check for updates", async () => {
                if (demo) { SetActivity("Everything here is up to date (demo).", Ui.Green); return; }
                SetActivity("Checking with Gartavo…", Ui.Muted);
                // Errors from the check are swallowed. The outcome appears only through the
                // refreshed snapshot, for example its Latest value or UpdateDetail.
                await Task.Run(() => { try { new UpdateChecker(package, true).Check(); } catch { } });
                await RefreshStatus(false, true);
            }, !pending, "\uE72C"));

        // With no snapshot, auto is null, so both the on and off buttons are offered because null
        // is neither true nor false.
        bool? auto = snap == null ? (bool?)null : snap.AutoUpdate;
        Card("Automatic updates",
            "When on (recommended), OT Cred checks for a new version every few hours and installs it when no one is signing in. " +
            "When off, this computer updates only when an administrator clicks Install update now.",
            auto != true ? Button("Turn automatic updates on", async () => {
                if (demo) { Append("Demo mode: OT Cred would check for updates every few hours."); return; }
                // Failures are swallowed. The refresh with updates true re-reads automaticUpdates
                // from the agent, so the buttons reflect the real setting afterwards.
                await Task.Run(() => { try { UpdateChecker.SetAutomatic(package, true); } catch { } });
                await RefreshStatus(false, true);
            }, true) : null,
            auto != false ? Button("Turn automatic updates off", async () => {
                if (demo) { Append("Demo mode: this computer would update only when an administrator asks it to."); return; }
                await Task.Run(() => { try { UpdateChecker.SetAutomatic(package, false); } catch { } });
                // After turning automatic updates off, the same refresh rebuilds the card if the
                // snapshot changed, hiding whichever button no longer applies.
                await RefreshStatus(false, true);
            }) : null);
    }

    void HelpPage() {
        PageHeader("Help", "Common problems and what to do, plus the service controls and logs that support may ask for.");

        var problems = new List<Control>();
        // Each pair is a problem heading and its remedy. The heading is bold, and the remedy is a
        // muted paragraph whose bottom margin of 14 separates entries.
        foreach (string[] pair in new[] {
            new[] { "The QR does not appear on the sign-in screen", "Check that every line on Overview is green. On the sign-in screen choose Sign-in options › OT Cred. Press Refresh QR Code for a new one." },
            new[] { "\"Access denied\" after scanning", "That phone is not assigned to this computer or account. An administrator assigns it in the client portal." },
            new[] { "\"Windows did not accept that password\"", "Type the account's current Windows password. For a Microsoft account, type the Microsoft account password, not the PIN. If the password was changed, use Windows accounts › Forget saved password." },
            new[] { "\"This computer was removed from OT Cred\"", "The computer was revoked in the portal. Use Set up › Enroll this computer again." },
            new[] { "\"Device connection interrupted\"", "Check the internet connection. The service reconnects by itself; then press Refresh QR Code." } }) {
            var q = Strong(pair[0]); q.Tag = "fill"; problems.Add(q);
            var a = Paragraph(pair[1], Ui.Muted, "fill"); a.Margin = Ui.P(0, 0, 0, 14);
            problems.Add(a);
        }
        Card("Something is not working?", null, problems.ToArray());

        Card("Background service",
            "The OT Cred service keeps the connection to the OT Cred server. Restart it if QR sign-in stopped responding.",
            Button("Restart service", async () => {
                try {
                    await Task.Run(delegate() {
                        // The service is stopped only if it is running, and each transition is
                        // waited on for up to three minutes. WaitForStatus throws on timeout,
                        // which lands in the catch below.
                        using (var s = new ServiceController("RaldeDexAgent")) {
                            if (s.Status == ServiceControllerStatus.Running) { s.Stop(); s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(3)); }
                            s.Start(); s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(3));
                        }
                    });
                    // On success and on error the status is re-read. On error this happens before
                    // the message box, so the page shows whatever state the service actually
                    // reached.
                    await RefreshStatus(false, false);
                } catch (Exception ex) { await RefreshStatus(false, false); Confirm("OT Cred service", ex.Message, "OK", true); }
            }, true),
            Button("Start", async () => {
                // Start does not wait for Running, so the refresh that follows may still report
                // the service as Starting.
                try { await Task.Run(delegate() { using (var s = new ServiceController("RaldeDexAgent")) { if (s.Status != ServiceControllerStatus.Running) s.Start(); } }); await RefreshStatus(false, false); }
                catch (Exception ex) { await RefreshStatus(false, false); Confirm("OT Cred service", ex.Message, "OK", true); }
            }),
            Button("Stop", async () => {
                // Stop waits up to three minutes for Stopped and does nothing if the service is
                // not running.
                try { await Task.Run(delegate() { using (var s = new ServiceController("RaldeDexAgent")) { if (s.Status == ServiceControllerStatus.Running) { s.Stop(); s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(3)); } } }); await RefreshStatus(false, false); }
                catch (Exception ex) { await RefreshStatus(false, false); Confirm("OT Cred service", ex.Message, "OK", true); }
            }),
            Button("Open Windows services", () => Open("services.msc")));

        Card("Help from support",
            "Create a support file and send it to support@vendor.example. It collects OT Cred's logs, status, settings and recent service events for this computer in one .zip file. It never contains passwords, keys or device tokens.",
            Button("Create support file…", CollectSupport, true, "\uE74E"),
            Button("Show service events", async () => {
                // ServiceEvents(50) is joined one entry per line into the details log, and the
                // details pane is opened. If reading fails, the log folder is opened instead.
                try { Append(string.Join(Environment.NewLine, await Task.Run(() => ServiceEvents(50)))); ShowDetails(true); }
                catch { Open(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RaldeDex", "Logs")); }
            }),
            Button("Open log folder", () => Open(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RaldeDex", "Logs"))),
            Button("Show details", () => ShowDetails(true)));
    }

    // --- actions ----------------------------------------------------------------

    // Health snapshot for status. Reads registry/SCM only, except agent status, which contacts the
    // service; runs off the UI thread.
    Snapshot Gather(bool updates) {
        // Each probe is independent. A failure leaves that probe's fields at the Snapshot
        // defaults, and the remaining probes still run.
        Snapshot s = new Snapshot();

        try {
            // Reading Status throws InvalidOperationException when no such service exists. For
            // that reason ServiceInstalled is set only after the read succeeds.
            using (ServiceController c = new ServiceController("RaldeDexAgent")) {
                ServiceControllerStatus st = c.Status;
                s.ServiceInstalled = true;
                s.ServiceRunning = st == ServiceControllerStatus.Running;
                s.ServiceText = Words(st);
            }
        } catch (InvalidOperationException) { /* not installed */ }

        // The credential provider is registered in the 64-bit registry view.
        try {
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(ProviderKey)) {
                // The sign-in tile counts as installed only when both the provider registry key
                // and the DLL in the System folder are present.
                s.TileInstalled = key != null && File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "RaldeDexCredentialProvider.dll"));
            }
        } catch (Exception) { /* unavailable */ }

        // A restart is pending when any queued rename that touches the product's files is still
        // needed.
        try { s.RestartPending = QueuedFiles().Any(delegate(QueuedFile q) { return q.Needed; }); } catch (Exception) { /* registry unavailable */ }

        string agent = Path.Combine(package, "RaldeDexWindowsAgent.exe");
        // Without the agent executable, agent status and the version check are skipped. The
        // service, tile and restart fields already gathered are still returned.
        if (!File.Exists(agent)) { s.Enrollment = "unknown"; s.EnrollmentDetail = "The OT Cred agent file is missing; run Setup again."; return s; }

        var json = new System.Web.Script.Serialization.JavaScriptSerializer();
        string stdout;

        // Agent status: enrollment, last contact, owner. Contacts the OT Cred server.
        if (s.ServiceInstalled) {
            // The agent is asked for its status only when the service is installed. Otherwise
            // Enrollment keeps its default.
            int code = RunQuiet(agent, "--status", out stdout);
            if (code == 0) {
                var status = SafeParse(json, stdout);
                object v;
                // A missing or null enrollmentStatus becomes "", which the mapping below turns
                // into "none".
                string enrollment = status != null && status.TryGetValue("enrollmentStatus", out v) && v != null ? v.ToString() : "";
                // true.Equals(v) accepts only a boxed boolean true; a string "true" or a missing
                // key gives false.
                bool retired = status != null && status.TryGetValue("retired", out v) && true.Equals(v);
                if (status != null && status.TryGetValue("deviceId", out v) && v != null) s.DeviceId = v.ToString();
                if (status != null && status.TryGetValue("ownerName", out v) && v != null) s.OwnerName = v.ToString();
                if (status != null && status.TryGetValue("lastContact", out v) && v != null) {
                    DateTime when;
                    // Parsed with the invariant culture and stored as UTC, with timestamps lacking
                    // a zone assumed to be UTC. An unparseable value leaves LastContact unchanged.
                    if (DateTime.TryParse(v.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out when)) s.LastContact = when;
                }
                // Mapping order: retired wins over any status. "active" maps to active, "revoked"
                // to reenroll, an empty value to none, and any other value, such as "pending" or
                // an unexpected word, to pending.
                if (retired) {
                    s.Enrollment = "reenroll";
                    s.EnrollmentDetail = "OT Cred retired this computer's enrollment (it was seen as a duplicate). It must be enrolled again.";
                }
                else if (enrollment == "active") s.Enrollment = "active";
                else if (enrollment == "revoked") { s.Enrollment = "reenroll"; s.EnrollmentDetail = "This computer was removed from OT Cred (revoked in the portal). A removed computer cannot be restored; it must be enrolled again."; }
                else s.Enrollment = enrollment.Length == 0 ? "none" : "pending";
            } else if (NeedsReenrollment(stdout)) {
                // A non-zero exit is checked for a re-enrollment signal in the combined output,
                // because RunQuiet appends stderr on failure.
                s.Enrollment = "reenroll";
                s.EnrollmentDetail = "This computer's identity changed (for example after cloning or new hardware). It must be enrolled again.";
            } else {
                s.Enrollment = "unknown";
                // Any other failure keeps only the first output line as detail. A timeout returns
                // -1 with empty output, so the detail is "".
                s.EnrollmentDetail = FirstLine(stdout);
            }
        }

        // Version information: a download, so only on demand.
        if (updates && RunQuiet(agent, "--check-update", out stdout) == 0) {
            // Version fields are filled only when updates was requested and the check exited with
            // 0. Otherwise they keep their defaults, and RefreshStatus may copy older values over
            // them.
            var info = SafeParse(json, stdout);
            if (info != null) {
                object v;
                if (info.TryGetValue("installed", out v) && v != null) s.Installed = v.ToString();
                if (info.TryGetValue("available", out v) && v != null) s.Latest = v.ToString();
                if (info.TryGetValue("updateAvailable", out v)) s.UpdateAvailable = true.Equals(v);
                // automaticUpdates is used only when it is a JSON boolean. Any other type leaves
                // AutoUpdate as it was, which the Updates page shows as unknown.
                if (info.TryGetValue("automaticUpdates", out v) && v is bool) s.AutoUpdate = (bool)v;
                if (info.TryGetValue("detail", out v) && v != null) s.UpdateDetail = FirstLine(v.ToString());
            }
        }
        return s;
    }

    // Parses the JSON the agent printed; null instead of an exception.
    static Dictionary<string, object> SafeParse(System.Web.Script.Serialization.JavaScriptSerializer p, string text) {
        // DeserializeObject returns a dictionary only for a JSON object. An array or a plain value
        // becomes null through the as cast, and malformed text is caught and also becomes null.
        try { return p.DeserializeObject(text) as Dictionary<string, object>; } catch (Exception) { return null; }
    }

    // First real line of agent output, for status text ("OT Cred: " prefix removed).
    static string FirstLine(string text) {
        if (string.IsNullOrWhiteSpace(text)) return "";
        string s = text.Trim();
        int n = s.IndexOf('\n');
        // Cuts at the first line break and trims again, which also drops a trailing carriage
        // return. For example, "\r\nError: x\r\nmore" becomes "Error: x".
        s = n > 0 ? s.Substring(0, n).Trim() : s;
        // Removes the fixed 9-character product prefix. The result is then capped at 240
        // characters plus an ellipsis.
        if (s.StartsWith("OT Cred: ")) s = s.Substring(9);
        return s.Length > 240 ? s.Substring(0, 240) + "…" : s;
    }

    /// <summary>
    /// Gives readable names for five states. Others, such as ContinuePending or PausePending, fall
    /// back to the enum name.
    /// </summary>
    static string Words(ServiceControllerStatus s) {
        switch (s) {
            case ServiceControllerStatus.Running: return "Running";
            case ServiceControllerStatus.Stopped: return "Stopped";
            case ServiceControllerStatus.StartPending: return "Starting";
            case ServiceControllerStatus.StopPending: return "Stopping";
            case ServiceControllerStatus.Paused: return "Paused";
            default: return s.ToString();
        }
    }

    // Starts a process without a console window, captures its output, waits for it.
    static int RunQuiet(string exe, string args, out string stdout) {
        stdout = "";
        try {
            using (Process p = new Process()) {
                p.StartInfo = new ProcessStartInfo(exe, args) {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                };
                // Both streams are read asynchronously before waiting, so a child that fills one
                // pipe cannot stall while its exit is awaited.
                p.Start();
                Task<string> err = p.StandardError.ReadToEndAsync();
                Task<string> output = p.StandardOutput.ReadToEndAsync();
                // The wait is capped at 30 seconds. On timeout the process is killed and -1 is
                // returned with stdout still "".
                if (!p.WaitForExit(30000)) { try { p.Kill(); } catch (Exception) { } return -1; }
                stdout = output.Result;
                // Stderr is appended only on a non-zero exit, so successful output stays parseable
                // JSON.
                if (p.ExitCode != 0) stdout = stdout + err.Result;
                return p.ExitCode;
            }
        } catch (Exception ex) { stdout = ex.Message; return -1; }
    }

    // Queued file operations under OT Cred paths (provider DLL update recovery).
    static string QueuedPath(string s) {
        s = s ?? "";
        // Strips markers from a PendingFileRenameOperations entry: a leading "*" with its digits,
        // a "!" and the "\??\" path prefix. For example, "!\??\C:\a.dll" becomes "C:\a.dll", and
        // null becomes "".
        if (s.Length > 1 && s[0] == '*') { int i = 1; while (i < s.Length && char.IsDigit(s[i])) i++; s = s.Substring(i); }
        if (s.StartsWith("!")) s = s.Substring(1);
        if (s.StartsWith("\\??\\")) s = s.Substring(4);
        return s;
    }

    // Every pair whose source or target is under OT Cred's paths, with a flag for pairs still needed (install not yet applied).
    static List<QueuedFile> QueuedFiles() {
        var result = new List<QueuedFile>();
        using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                            .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager")) {
            // The value is a multi-string list read as string[]. A missing key or missing value
            // gives no pairs.
            string[] ops = key == null ? null : key.GetValue("PendingFileRenameOperations") as string[];
            if (ops == null) ops = new string[0];
            // Entries are consumed as source/target pairs. A trailing odd entry is ignored.
            for (int i = 0; i + 1 < ops.Length; i += 2) {
                string src = QueuedPath(ops[i]), dst = QueuedPath(ops[i + 1]);
                // A pair is kept if either path contains the product folder name, compared without
                // regard to case.
                if (src.IndexOf("RALDEDEX", StringComparison.OrdinalIgnoreCase) < 0 &&
                    dst.IndexOf("RALDEDEX", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // A pair is still needed when it has a target (an empty target is a queued
                // delete), its source still exists, and the target's content differs. Deletes and
                // copies that already match are reported but not needed.
                result.Add(new QueuedFile {
                    Source = src, Target = dst,
                    Needed = dst.Length > 0 && File.Exists(src) && !SameFile(src, dst)
                });
            }
        }
        return result;
    }

    static bool SameFile(string a, string b) {
        try {
            // The files are equal only if both exist and have the same length; any I/O error
            // counts as different.
            FileInfo fa = new FileInfo(a), fb = new FileInfo(b);
            if (!fa.Exists || !fb.Exists || fa.Length != fb.Length) return false;
            // Sharing read, write and delete lets files that other processes hold open still be
            // opened for comparison.
            using (FileStream x = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete),
                              y = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) {
                byte[] bx = new byte[65536], by = new byte[65536];
                int n;
                // Each chunk of up to 64 KiB from the first file is matched by reading exactly as
                // many bytes from the second, looping because Read may return fewer bytes. An
                // early end of the second file means the files differ.
                while ((n = x.Read(bx, 0, bx.Length)) > 0) {
                    int got = 0;
                    while (got < n) { int m = y.Read(by, got, n - got); if (m <= 0) return false; got += m; }
                    for (int i = 0; i < n; i++) if (bx[i] != by[i]) return false;
                }
                return true;
            }
        } catch (Exception) { return false; }
    }

    // Re-reads state and paints the page: header pill, Overview rows. Returns whether OT Cred is
    // set up. announce:true for Refresh (briefly confirms it ran). updates:true on the Updates page.
    async Task<bool> RefreshStatus(bool announce, bool updates) {
        // Demo mode installs the fixed snapshot and always reports success.
        if (demo) { snap = DemoSnapshot(); ApplySnapshot(); SetActivity("Up to date (demo).", Ui.Green); return true; }
        // While another step runs, nothing is gathered, snap is untouched and false is returned.
        if (busy) { SetActivity("Busy. Try again when the current step finishes.", Ui.Muted); return false; }
        // Gather blocks on process runs of up to 30 seconds, so it runs on a worker thread.
        Snapshot s = await Task.Run(delegate() { return Gather(updates); });
        // Versions not read this time: the ones last read stay.
        if (!updates && snap != null) { s.Installed = snap.Installed; s.Latest = snap.Latest; s.UpdateAvailable = snap.UpdateAvailable; s.AutoUpdate = snap.AutoUpdate; s.UpdateDetail = snap.UpdateDetail; }
        // The current page is rebuilt only when there is no earlier snapshot or its Signature
        // differs. Otherwise only the header pill is repainted.
        bool changed = snap == null || snap.Signature() != s.Signature();
        snap = s;
        ApplySnapshot();
        if (changed) ShowPage(currentPage, true);
        // With announce true, one of three messages is chosen. For example, tile installed,
        // service running and enrollment active but Ready false gives "Restart Windows to finish
        // setup.".
        SetActivity(announce ? (s.Ready ? "Up to date." : (s.TileInstalled && s.ServiceRunning && s.Enrollment == "active" ? "Restart Windows to finish setup." : "Setup is not finished yet. Use Set up.")) : (s.Ready ? "Ready for QR sign-in." : "Restart Windows or run Setup to finish."), s.Ready ? Ui.Green : Ui.Amber);
        // The return value does not consult Ready, so it can be true while Ready is false, for
        // example with a restart still pending.
        return s.TileInstalled && s.ServiceRunning && s.Enrollment == "active";
    }

    // Checks with Gartavo again: repaints the Updates page in place and says when the check is
    // clear. No second page, so "nothing to install" is never read as an empty box.
    async Task CheckAgain(Button button) {
        string was = button.Text;
        // The Tag holds the button's icon glyph. It is saved with the text and both are put back
        // after the check.
        string wasIcon = (string)button.Tag;
        // ImeMode.Disable is set for the duration of the check, the same value the certificate
        // progress uses while working, and is reset to NoControl afterwards.
        button.ImeMode = ImeMode.Disable;
        button.Text = "Checking…";
        button.Tag = "\uE895";
        button.Invalidate();
        await RefreshStatus(false, true);
        button.ImeMode = ImeMode.NoControl;
        button.Text = was;
        button.Tag = wasIcon;
        // The up-to-date message appears only when a latest version was actually read and no
        // update is pending.
        if (snap != null && !snap.UpdateAvailable && snap.Latest.Length > 0) {
            Tell("OT Cred is up to date\n\nYou have the newest version, " + snap.Installed + ".");
        }
        // Otherwise the new result is on screen: an update waiting to install, or page detail
        // that explains why the version could not be checked right now.
    }

    // Applies a snapshot to the header pill (everything else lives on the Overview cards).
    void ApplySnapshot() {
        // Precedence: Ready gives green. Otherwise, re-enrollment or an installed but stopped
        // service gives red. A missing service is not red and falls through to "Setup not
        // finished".
        if (snap == null) return;
        if (snap.Ready) {
            statusPill.Set("Ready for QR sign-in", Ui.Green, Ui.GreenSoft);
        } else if (snap.Enrollment == "reenroll" || (snap.ServiceInstalled && !snap.ServiceRunning)) {
            statusPill.Set("Needs attention", Ui.Red, Ui.RedSoft);
        } else if (snap.TileInstalled && snap.RestartPending && snap.ServiceRunning && snap.Enrollment == "active") {
            statusPill.Set("Restart Windows to finish", Ui.Amber, Ui.AmberSoft);
        } else {
            statusPill.Set("Setup not finished", Ui.Amber, Ui.AmberSoft);
        }
    }

    // The confirmation strip between the step list and the command log.
    void SetActivity(string text, Color color) {
        activity.Text = text;
        activity.ForeColor = color;
    }


    // Shows the gateway rule's current state. Quick: registry and a read-only firewall query,
    // no portal contact ("next settings save" means next time the agent configures firewall rules).
    async Task ShowGatewayStatus() {
        // Demo mode shows a fixed gateway. Otherwise "Checking…" is shown until the worker returns
        // the status, or "Status unavailable" with the exception message.
        rdgStatus.Text = demo ? "Now: sign-in through the RD Gateway for " + BuildPackage.DemoGateway + "." : "Checking…";
        if (!demo) rdgStatus.Text = await Task.Run(delegate() { try { return RdgAccess.Status(); } catch (Exception e) { return "Status unavailable: " + e.Message; } });
        // The status text length changes the card height, so the cards are re-fitted afterwards.
        FitCards();
    }

    // Shows which certificate Remote Desktop is using. Reads files and the registry.
    void ShowRdpCertificateStatus() {
        try {
            // Runs synchronously on the UI thread. Errors become a "Status unavailable" line
            // instead of propagating.
            rdpCertStatus.Text = demo ? "Now: company certificate for pc01.office.example.com, expires 2027-08-31." : RdpCertificate.Status();
        } catch (Exception e) {
            rdpCertStatus.Text = "Status unavailable: " + e.Message;
        }
        FitCards();
    }

    // Fixed status snapshot for demo mode: a machine that is fully set up, nothing waiting.
    static Snapshot DemoSnapshot() {
        // Uses the running assembly's file version for both installed and latest, so the demo
        // Updates page reads as up to date. LastContact is set two minutes before now.
        string v = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        return new Snapshot {
            ServiceInstalled = true, ServiceRunning = true, ServiceText = "Running",
            TileInstalled = true, Enrollment = "active", DeviceId = "example",
            Installed = v, Latest = v, AutoUpdate = true, LastContact = DateTime.UtcNow.AddMinutes(-2)
        };
    }

    // --- certificate chooser (.pem/.pfx imported to This_Computer) ------------------------

    async void UseCompanyCertificate() {
        OpenFileDialog dialog = new OpenFileDialog {
            Title = "Choose the certificate for Remote Desktop",
            Filter = "PEM or PKCS#12 (*.pem;*.pfx)|*.pem;*.pfx|PEM (*.pem)|*.pem|PKCS#12 (*.pfx)|*.pfx|All files (*.*)|*.*"
        };
        string file;
        try {
            // The dialog is disposed in the finally block, whether the user picks a file or
            // cancels.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            file = dialog.FileName;
        } finally { dialog.Dispose(); }

        X509Certificate2 cert;
        // Inspect throws for a file it cannot use, and the message adds guidance about a private
        // key or a password-free file.
        try { cert = RdpCertificate.Inspect(file); }
        catch (Exception ex) { Tell("Could not use that certificate\n\n" + ex.Message + "\n\nChoose a .pem file that has its private key, or a password-free .pfx file."); return; }

        List<string> names = RdpCertificate.GatewayNames();
        // When no gateway names are configured, Any over an empty list is false, so this mismatch
        // warning appears for every certificate.
        if (!names.Any(delegate(string n) { return cert.MatchesHostname(n); })) {
            if (Confirm("The certificate does not match the RD Gateway name", "The certificate is for " + string.Join(", ", RdpCertificate.Names(cert)) + ".\nThis computer's RD Gateway name is " + string.Join(" or ", names.ToArray()) + ".\n\nClient PCs that use the gateway refuse certificates that do not match it. Add the gateway name to the certificate's name (often called SAN) before you use it.\n\nUse it anyway for connections by IP address or by another name?", "Use anyway", true, "Change name…") != DialogResult.OK) return;
        } else if (RdpCertificate.ClientSetupMayBeNeeded(cert) &&
                   Confirm("The client PCs might need setup", "The certificate was signed by " + cert.Issuer + ".\n\nClient PCs that do not have internet access cannot check it, so Remote Desktop refuses the connection with the message \"no valid certificates were available for peer validation\".\n\nUse 'Create certificate' instead; it has to be installed on each client PC only once.", "Use this certificate", false, "Cancel") != DialogResult.OK) return;

        bool restart;
        // ApplyCertificate runs on a worker thread and reports whether a restart is needed. Errors
        // are shown and stop the handler.
        try { restart = await Task.Run(() => RdpCertificate.ApplyCertificate(cert)); }
        catch (Exception ex) { Tell(ex.Message); return; }
        ShowRdpCertificateStatus();
        // Without a restart, a confirmation explains that the certificate is already in use.
        if (restart) Restart("the company certificate for Remote Desktop is now in use");
        else Confirm("Remote Desktop uses the company certificate now", "The certificate for " + string.Join(", ", RdpCertificate.Names(cert)) + " was found on this computer.\nNo restart is needed, and people do not need to do anything.", "OK");
    }

    // Creates the certificate now. Minutes, so while it is being created the helper tile changes to
    // a Cancel button and this page locks; closing the window asks before abandoning the wait.
    async void CreateOwnCertificate() {
        // The gateway prompt appears only when no gateway names are set. A null or blank answer
        // leaves the names unchanged.
        if (RdpCertificate.GatewayNames().Count == 0 &&
            Confirm("Add the RD Gateway address to the certificate?", "New Remote Desktop certificates use the gateway's name so that RD Gateway Manager's status light stays green. Without it the light turns orange and reads \"the certificate may not be trusted.\" (your working connections are unaffected).\n\nFind the gateway's name on the Start page of RD Gateway Manager (next to \"registered to\").", "Include it", false, "Skip") == DialogResult.OK) {
            string value = Ask("RD Gateway address", "Enter the name people use for the gateway, for example rdg.office.example.com. A computer name remains as a second name.", "", false);
            if (value != null && value.Trim().Length > 0) RdpCertificate.SetGatewayNames(value.Trim());
        }

        // Lists the machine name plus any gateway names joined with " and ". GatewayNames is read
        // again here, so a name just entered is included.
        string message = "This computer's own name (" + Environment.MachineName + (RdpCertificate.GatewayNames().Count == 0 ? "" : " and " + string.Join(" and ", RdpCertificate.GatewayNames().ToArray())) + ") is added as a name on the certificate. Remote Desktop uses a certificate like this whenever one is present, and nothing else usually has one.\n\nWith a domain, to set this up for all client PCs, you only need to:\n• Export the public certificate (.cer) and install it on the client PCs\n  (Group Policy: Computer Configuration › Windows Settings › Security Settings › Public Key Policies › Trusted Root Certification Authorities. No firewall change needed.)\nAlso make sure the client PCs are allowed: Local Security Policy › Computer Configuration › Administrative Templates › Windows Components › Remote Desktop Services › Remote Desktop Connection Client › Specify SHA1 thumbprints of certificates representing trusted .rdp publishers (allow the certificate thumbprint). No firewall change is needed.";
        // Demo mode skips this confirmation and goes straight to the simulated result.
        if (!demo && Confirm("Create the certificate now?", message, "Create", false) != DialogResult.OK) return;

        // Repaints the create button for progress. Remaining minutes round up: 90 seconds is
        // 900,000,000 ticks, (900,000,000 - 1) / 600,000,000 = 1, plus 1 gives "2 min left".
        Action<Button, long, long> working = delegate(Button b, long left, long total) {
            b.ImeMode = ImeMode.Disable;
            // When left or total is zero, the text is "Cancel" while RdpCertificate.Locked is
            // true, or "Creating…" otherwise.
            b.Text = total > 0 && left > 0 ? "Cancel (" + ((left - 1) / TimeSpan.TicksPerMinute + 1) + " min left)" : RdpCertificate.Locked ? "Cancel" : "Creating…";
            b.Tag = "\uE711";
            b.ForeColor = Ui.Ink;
            b.Invalidate();
        };
        // Puts the button into its working state before Begin, so it changes immediately on click.
        if (!demo) working(createButton, 0, 0);
        CancellationTokenSource source = demo ? null : RdpCertificate.Begin();
        try {
            // The snapshot from before creation is kept because the restart decision depends on
            // the service state at that time.
            Snapshot before = snap;
            // Progress reports arrive on the worker thread and are marshalled to the UI with
            // BeginInvoke. The token given to Task.Run cancels the task only if cancellation comes
            // before it starts.
            bool restart = demo ? true : await Task.Run(delegate() { return RdpCertificate.CreateOwnAndApply(null, DateTime.Now.AddYears(RdpCertificate.CreateValidYears), (left, total) => BeginInvoke((Action)(() => working(createButton, left, total)))); }, source.Token);
            if (demo) { rdpCertStatus.Text = "Now: new certificate for " + string.Join(" and ", BuildPackage.DemoGateway, Environment.MachineName) + ", valid " + DateTime.Now.ToString("d", CultureInfo.CurrentCulture) + " to " + DateTime.Now.AddYears(RdpCertificate.CreateValidYears).ToString("d", CultureInfo.CurrentCulture) + "."; FitCards(); }
            else ShowRdpCertificateStatus();
            // The restart is offered only when a restart is needed and the earlier snapshot was
            // missing or had the service stopped. Otherwise the informational dialog is shown.
            if (restart && (before == null || !before.ServiceRunning)) {
                await RefreshStatus(false, false);
                Restart("the certificate for Remote Desktop is now in use");
            } else {
                Confirm("Remote Desktop uses the new certificate now", "The certificate was created and put in the protected places (the per-user private-key folder and the shared machine-key folder) that Remote Desktop reads, so it is in place even without a restart. Restarting Windows is recommended, but Remote Desktop picks up the new certificate automatically once all clients have received the updated setup and certificate.\n\nIf Remote Desktop does not pick it up, restarting Windows will fix it.\n\nOn client PCs without internet access, install the certificate on each PC once. Use \"Save certificate for clients\".\n\nIf your network filters traffic to port 3389 (RDP) by certificate, add a rule for the new certificate's thumbprint: " + RdpCertificate.Thumbprint() + ".", "OK");
            }
        } catch (Exception ex) {
            // Cancelled: put the settings snapshot back and stop, without reporting an error.
            if (source != null && source.IsCancellationRequested && ex is OperationCanceledException) { RdpCertificate.Restore(); ShowRdpCertificateStatus(); }
            else { Tell(ex is OperationCanceledException ? "Creating the certificate was taken off at your request." : ex.Message); }
        } finally {
            // End pairs with Begin on every path. Rebuilding the page afterwards restores the
            // create button's normal look.
            RdpCertificate.End();
            ShowPage(currentPage, true);
        }
    }

    // Exports this computer's current Remote Desktop certificate (public part only) as a .cer file
    // for installing on client PCs without internet access. Public info, no confirmation needed.
    void SaveCertificateForClients() {
        using (SaveFileDialog dialog = new SaveFileDialog {
            Title = "Save certificate for the client PCs",
            FileName = Environment.MachineName + "-RemoteDesktop.cer",
            Filter = "Certificate (*.cer)|*.cer",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        }) {
            // Cancelling the save dialog returns without exporting anything.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // ExportCurrent writes the public certificate to the chosen path. The log line and
            // install instructions follow only after it returns.
            RdpCertificate.ExportCurrent(dialog.FileName);
            Append("Saved " + dialog.FileName + " (public certificate, no private key).");
            Tell("Install the certificate on each client PC\n\nSaved as " + Path.GetFileName(dialog.FileName) + ". On each client PC, once:\n\n1.  Double-click the file › Install Certificate…\n2.  Choose Local Machine.\n3.  Choose 'Place all certificates in the following store' › Browse › Trusted Root Certification Authorities.\n4.  Finish.\n\nWith a domain, deploy it to all client PCs by Group Policy instead (Computer Configuration › Windows Settings › Security Settings › Public Key Policies › Trusted Root Certification Authorities).");
        }
    }
}
