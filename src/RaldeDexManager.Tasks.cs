/*
 * Holds the form's task helpers: modal prompts and message dialogs, child processes for the agent
 * executable and sc.exe, the details log, a support zip, and scroll and layout event handlers.
 * Most actions go through Work or Agent. These write the title to the details log and the command
 * label, mark the form busy, run ProcessCommand, and refresh status on success. A failure becomes
 * a dialog through FriendlyError and Shorten. The helpers share the output text box, the command
 * label, the package folder, and the scroll fields scrollY and scrollTarget.
 */
using SyvaNo;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Drawing;

/// <summary>Windows desktop manager: purpose-built GUI tabs plus full logs.</summary>
internal sealed partial class RaldeDexManager : Form, IMessageFilter
{
    /// <summary>
    /// Returns the typed text when the user presses OK or Enter, and null on Cancel or Escape. The
    /// text is read inside the using block, so the dialog and its box are disposed only after the
    /// value is taken.
    /// </summary>
    private string Ask(string title, string label, string initial, bool password)
    {
        TextBox box;
        using (Form form = BuildAsk(title, label, initial, password, out box))
        {
            return form.ShowDialog(this) == DialogResult.OK ? box.Text : null;
        }
    }

    /// <summary>A small dialog that asks for one line of text.</summary>
    private Form BuildAsk(string title, string label, string initial, bool password, out TextBox answer)
    {
        // Lays the controls out top to bottom, each placed under the previous one's measured
        // height, then sizes the form to fit. The text box comes back through answer so Ask can
        // read it after ShowDialog.
        Form form = new Form { Text = "OT Cred", FormBorderStyle = FormBorderStyle.FixedDialog,
            ShowIcon = false, ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false,
            StartPosition = FormStartPosition.CenterParent, AutoScaleMode = AutoScaleMode.None, Font = Ui.Body, BackColor = Ui.Card };
        // The inner width is the dialog width minus padding on both sides; labels wrap to it and
        // the text box fills it.
        int width = Ui.S(500), pad = Ui.S(28), wide = width - pad * 2;
        form.Controls.Add(new Panel { Dock = DockStyle.Top, Height = Ui.S(4), BackColor = Ui.Blue });
        Label heading = new Label { Text = title, UseMnemonic = false, AutoSize = true, MaximumSize = new Size(wide, 0),
            Font = Ui.Semi(13), ForeColor = Ui.Ink, Location = new Point(pad, Ui.S(26)) };
        form.Controls.Add(heading);
        Label hint = new Label { Text = label, UseMnemonic = false, AutoSize = true, MaximumSize = new Size(wide, 0),
            Font = Ui.Body, ForeColor = Ui.Muted, Location = new Point(pad, heading.Top + heading.GetPreferredSize(new Size(wide, 0)).Height + Ui.S(10)) };
        form.Controls.Add(hint);
        UiTextBox box = new UiTextBox { UseSystemPasswordChar = password, Text = initial, Width = wide, Font = Ui.Body,
            BackColor = Ui.Card, ForeColor = Ui.Ink, BorderStyle = BorderStyle.FixedSingle, AccessibleName = title,
            Location = new Point(pad, hint.Top + hint.GetPreferredSize(new Size(wide, 0)).Height + Ui.S(12)) };
        form.Controls.Add(box);
        // TitleBar needs a window handle, so it waits until one exists.
        form.HandleCreated += delegate { Ui.TitleBar(form); };
        Panel footer = new Panel { Dock = DockStyle.Bottom, Height = Ui.S(70), BackColor = Ui.Page };
        // Draws a one-pixel divider along the footer's top edge.
        footer.Paint += delegate(object s, PaintEventArgs e)
        {
            using (Pen pen = new Pen(Ui.Line))
            {
                e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            }
        };
        UiButton ok = new UiButton("OK", UiKind.Primary) { DialogResult = DialogResult.OK, Margin = Padding.Empty };
        UiButton cancel = new UiButton("Cancel", UiKind.Secondary) { DialogResult = DialogResult.Cancel, Margin = Padding.Empty };
        // Centres both buttons vertically in the footer; Cancel sits at the right margin and OK
        // sits to its left.
        int by = (footer.Height - ok.Height) / 2;
        cancel.Location = new Point(width - pad - cancel.Width, by);
        ok.Location = new Point(cancel.Left - Ui.S(8) - ok.Width, by);
        footer.Controls.Add(ok);
        footer.Controls.Add(cancel);
        form.Controls.Add(footer);
        // The client height ends a fixed gap below the text box, plus the footer, so the footer
        // docked at the bottom never covers the box.
        form.ClientSize = new Size(width, box.Bottom + Ui.S(26) + footer.Height);
        // AcceptButton and CancelButton let Enter and Escape close the dialog with OK and Cancel
        // results.
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // Focus and selection happen after the dialog is shown, so typing replaces the initial
        // text at once.
        form.Shown += delegate { box.Focus(); box.SelectAll(); };
        answer = box;
        return form;
    }

    private static string Quote(string value)
    {
        // Builds one command-line argument: embedded quotes are removed, and trailing backslashes
        // are doubled so they don't escape the closing quote. For example C:\pkg\ becomes
        // "C:\pkg\\".
        return "\"" + Regex.Replace(value.Replace("\"", ""), @"(\\+)$", "$1$1") + "\"";
    }

    /// <summary>The first paragraph is the heading, the rest is the detail.</summary>
    private static void Split(string text, out string heading, out string body)
    {
        // A null text becomes an empty heading and body.
        string value = (text ?? "").Trim();
        // Only a bare "\n\n" counts as the break, so "\r\n\r\n" text stays all heading. For
        // example "Remove key?\n\nThis cannot be undone" gives heading "Remove key?" and body
        // "This cannot be undone".
        int paragraphBreak = value.IndexOf("\n\n", StringComparison.Ordinal);
        if (paragraphBreak > 0)
        {
            heading = value.Substring(0, paragraphBreak).Trim();
            body = value.Substring(paragraphBreak + 2).Trim();
        }
        else
        {
            heading = value;
            body = "";
        }
    }

    private bool Confirm(string text, string okText)
    {
        return Confirm(text, okText, false);
    }

    /// <summary>Modal yes/no dialog with a heading and a detail.</summary>
    private bool Confirm(string text, string okText, bool danger)
    {
        string heading, body;
        Split(text, out heading, out body);
        // The danger flag only switches the dialog tone; the caller supplies the OK button text,
        // and the second button is always Cancel.
        return UiDialog.Show(this, heading, body, danger ? UiDialog.Tone.Danger : UiDialog.Tone.Question, okText, "Cancel");
    }

    private void Tell(string text)
    {
        string heading, body;
        Split(text, out heading, out body);
        // A null second button leaves the dialog with a single OK button.
        UiDialog.Show(this, heading, body, UiDialog.Tone.Info, "OK", null);
    }

    private void ShowError(string heading, string message)
    {
        // The message is shortened first, so long command output doesn't overflow the dialog.
        UiDialog.Show(this, heading, Shorten(message), UiDialog.Tone.Error, "Close", null);
    }

    /// <summary>Keeps the last lines of long command output.</summary>
    private static string Shorten(string message)
    {
        List<string> lines = (message ?? "").Replace("\r", "").Trim().Split('\n').ToList();
        bool cut = lines.Count > 14;
        string text = cut ? "…\n" +
            string.Join("\n", lines.Skip(lines.Count - 12)) : string.Join("\n", lines);
        // A second cap keeps the last 1200 characters when the lines themselves are long.
        if (text.Length > 1200)
        {
            text = "…" + text.Substring(text.Length - 1200);
            cut = true;
        }
        // Any cut adds a pointer to the details panel, which holds the full text.
        return cut ? text + "\n\nThe full output is under Show details." : text;
    }

    private void Append(string text)
    {
        // Background work can finish after the form closes; writing to a disposed control would
        // throw.
        if (IsDisposed)
        {
            return;
        }
        if (InvokeRequired)
        {
            // Calls from other threads are posted to the UI thread and return at once, so log
            // order follows the order the posts arrive.
            BeginInvoke(new Action<string>(Append), text);
            return;
        }
        // Past 500000 characters the whole log is cleared before the new line is appended.
        if (output.TextLength > 500000)
        {
            output.Clear();
        }
        output.AppendText(text + Environment.NewLine);
    }

    private void ShowDetails(bool show)
    {
        // The scroll position and viewport height are read before the panel changes, so the height
        // difference can be measured.
        int keep = scrollY;
        int before = viewport.ClientSize.Height;
        if (show)
        {
            // The panel height is a third of the client height, clamped between 150 and 240 Ui.S
            // units.
            detailsPanel.Height = Math.Max(Ui.S(150), Math.Min(Ui.S(240), ClientSize.Height / 3));
        }
        detailsPanel.Visible = show;
        detailsLink.Text = show ? "Hide details" : "Show details";
        int change = before - viewport.ClientSize.Height;
        if (change == 0)
        {
            return;
        }
        // Keep the view in place, but never scroll the focused field out of sight.
        int target = keep + change;
        Control active = ActiveControl;
        if (change > 0 && active != null && pages.Contains(active))
        {
            Rectangle where = pages.RectangleToClient(active.RectangleToScreen(active.ClientRectangle));
            target = Math.Max(keep, Math.Min(target, where.Top - Ui.S(16)));
        }
        ScrollTo(target, false);
    }

    /// <summary>
    /// Runs an action with shared progress handling. The busy state is always cleared in finally,
    /// even when the action or RefreshStatus throws. Status is refreshed only after success.
    /// </summary>
    private async Task Work(string title, Func<Task> action)
    {
        Append(title);
        command.Text = title + "...";
        SetBusy(true);
        try
        {
            await action();
            command.Text = "Done: " + title;
            await RefreshStatus();
        }
        catch (Exception error)
        {
            command.Text = "Failed: " + title;
            Append("Error: " + error.Message);
            // The dialog gets the friendly text, while the raw message goes to the details log.
            ShowError(title + " failed", FriendlyError(error.Message));
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>Turn agent error text into something an operator can act on.</summary>
    private static string FriendlyError(string message)
    {
        // Rules are checked in order and the first match wins; each adds a hint to the original
        // text rather than replacing it.
        string text = message ?? "";
        if (text.IndexOf("Device revoked", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return text + "\n\nThis computer was removed from OT Cred in the client portal. Go to Set up › Enroll this computer again.";
        }
        // These two WinHTTP codes get the connection and name-lookup hint.
        if (text.IndexOf("WinHTTP 12002", StringComparison.Ordinal) >= 0 || text.IndexOf("WinHTTP 12007", StringComparison.Ordinal) >= 0)
        {
            return text + "\n\nOT Cred could not reach server.example. Check this computer's internet connection and try again. If other websites open, this network may not look up OT Cred's address (seen on some phone hotspots): use another network, or set this computer's DNS servers to 8.8.8.8 and 1.1.1.1.";
        }
        // The transfer failed, but not because of DNS: say so instead.
        if (text.IndexOf("HTTPS request failed", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return text + "\n\nOT Cred could not reach its server. Check this computer's internet connection and try again.";
        }
        // Both words must appear, in any case and anywhere in the text.
        if (text.IndexOf("Administrator", StringComparison.OrdinalIgnoreCase) >= 0 && text.IndexOf("required", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return text + "\n\nOpen OT Cred Device Manager as administrator (right-click › Run as administrator).";
        }
        return text;
    }

    /// <summary>
    /// Runs an executable hidden, with both output streams redirected as UTF-8. It logs the
    /// combined output and returns it. A non-zero exit code throws, with that output in the
    /// exception message.
    /// </summary>
    private async Task<string> ProcessCommand(string exe, string args)
    {
        Log(exe, args);
        ProcessStartInfo info = new ProcessStartInfo(exe, args);
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.StandardOutputEncoding = Encoding.UTF8;
        info.StandardErrorEncoding = Encoding.UTF8;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;

        using (Process process = Process.Start(info))
        {
            // Both streams are drained at the same time as the process runs; reading them one
            // after the other could stall once a pipe buffer fills.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> error = process.StandardError.ReadToEndAsync();
            // WaitForExit blocks, so it runs on the thread pool and the UI stays responsive.
            await Task.Run(delegate { process.WaitForExit(); });
            // Stdout and stderr are joined with a newline, so the result is never empty even when
            // both streams are.
            string text = (await output).Trim() + Environment.NewLine + (await error).Trim();
            if (!string.IsNullOrEmpty(text.Trim()))
            {
                Append(text.Trim());
            }
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(("RaldeDexAgent.exe exited with code " + process.ExitCode + Environment.NewLine + text).Trim());
            }
            return text;
        }
    }

    /// <summary>
    /// True when the text mentions explicit re-enrollment, a revoked device, or a reset of device
    /// identity, in any case; false for null.
    /// </summary>
    private static bool NeedsReenrollment(string message)
    {
        return message != null && (message.IndexOf("explicit re-enrollment required", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("Device revoked", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("reset device identity", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private Task Agent(string title, string args)
    {
        // Runs the agent from the current package folder with Work's progress and error handling;
        // the agent's output is not returned.
        return Work(title, async delegate { await ProcessCommand(Path.Combine(package, "RaldeDexWindowsAgent.exe"), args); });
    }

    private async Task InstallAgent()
    {
        // The package path is quoted, so a folder with spaces arrives as a single argument.
        string args = "--package-self-update " + Quote(package);
        await Work("Install Windows agent", async delegate { await ProcessCommand(Path.Combine(package, "RaldeDexWindowsAgent.exe"), args); });
    }

    private Task InstallSignIn()
    {
        return Agent("Install Windows sign-in", "--package-install " + Quote(package));
    }

    private async Task Service(string action)
    {
        // Runs sc.exe with the verb before the service name, for example "start RaldeDexAgent". It
        // doesn't go through Work, so failures reach the caller.
        await ProcessCommand("sc.exe", action + " RaldeDexAgent");
    }

    /// <summary>
    /// Rebuilds the account grid and picker from the agent's inventory JSON, keeping the previous
    /// selection when that name is still present.
    /// </summary>
    private void FillAccounts(string result)
    {
        // Anything that isn't a JSON array leaves both lists empty.
        object[] array = json.DeserializeObject(result) as object[];
        string selected = account.SelectedItem as string;
        accounts.Rows.Clear();
        account.Items.Clear();
        if (array != null)
        {
            foreach (Dictionary<string, object> row in array)
            {
                object username, uid, sid;
                // Missing keys leave null cells. A row without a username stays in the grid but is
                // left out of the picker.
                row.TryGetValue("username", out username);
                row.TryGetValue("uid", out uid);
                row.TryGetValue("accountSid", out sid);
                accounts.Rows.Add(username, uid, sid);
                if (username != null)
                {
                    account.Items.Add(username.ToString());
                }
            }
        }
        // Falls back to the first account when the previous choice is gone; an empty list leaves
        // nothing selected.
        if (selected != null && account.Items.Contains(selected))
        {
            account.SelectedItem = selected;
        }
        else if (account.Items.Count > 0)
        {
            account.SelectedIndex = 0;
        }
        SizeAccountList();
        FitCards();
    }

    /// <summary>Sizes the account grid to show every row, at least three.</summary>
    private void SizeAccountList()
    {
        // Adds 2 for the border. For example a 32-unit header, five 28-unit rows: 32 + 140 + 2 =
        // 174; one row still reserves three rows.
        accounts.Height = accounts.ColumnHeadersHeight + Math.Max(3, accounts.RowCount) * accounts.RowTemplate.Height + 2;
    }

    private async Task LoadAccounts()
    {
        Append("Accounts");
        command.Text = "Listing local Windows accounts...";
        // The using statement covers the whole try/catch, so the Reading scope ends after either
        // branch.
        using (Reading())
        try
        {
            string result = await ProcessCommand(Path.Combine(package, "RaldeDexWindowsAgent.exe"), "--inventory");
            FillAccounts(result);
            command.Text = "Account list updated.";
            await RefreshStatus();
        }
        catch (Exception error)
        {
            command.Text = "Account listing failed.";
            Append("Error: " + error.Message);
            ShowError("Could not list Windows accounts", error.Message);
        }
    }

    /// <summary>
    /// Used for background refreshes: a failure is only logged, with no dialog or label change.
    /// </summary>
    private async Task LoadAccountsQuietly()
    {
        try
        {
            string result = await ProcessCommand(Path.Combine(package, "RaldeDexWindowsAgent.exe"), "--inventory");
            FillAccounts(result);
        }
        catch (Exception error)
        {
            Append("Error: " + error.Message);
        }
    }

    /// <summary>Read the most recent RaldeDexAgent events from the Application log.</summary>
    private static List<string> ServiceEvents(int count)
    {
        List<string> lines = new List<string>();
        try
        {
            using (EventLog log = new EventLog("Application"))
            {
                // Filters by source, then Reverse, Take and Reverse keep the last count entries in
                // their log order.
                foreach (EventLogEntry entry in log.Entries.Cast<EventLogEntry>()
                             .Where(e => e.Source == "RaldeDexAgent").Reverse().Take(count).Reverse())
                {
                    // Uses the event's inserted strings when it has any, and the formatted message
                    // otherwise.
                    string text = entry.ReplacementStrings.Length > 0 ? string.Join(" · ", entry.ReplacementStrings) : entry.Message;
                    lines.Add(entry.TimeGenerated.ToString("yyyy-MM-dd HH:mm:ss") + "  [" + entry.EntryType + "] " + text);
                }
            }
        }
        catch (Exception error)
        {
            // A log that can't be read yields a single explanatory line instead of an exception.
            lines.Add("Service events unavailable: " + error.Message);
        }
        return lines;
    }

    /// <summary>One zip for support: everything OT Cred keeps on this computer
    /// that explains a problem.</summary>
    private async void CreateSupportFile()
    {
        using (Reading())
        {
            Append("Create support file");
            command.Text = "Creating support file...";
            try
            {
                string summary = "";
                // The log text is read on the UI thread before the background task starts, because
                // the text box must not be touched from the pool thread.
                string details = output.Text;
                await Task.Run(delegate
                {
                    // The second-resolution timestamp in the name keeps successive support files
                    // from colliding.
                    string path = Path.Combine(dataRoot, "RaldeDex-support-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");
                    // summary is set on the pool thread; awaiting the task makes it visible here,
                    // and exceptions thrown inside come back through that await.
                    summary = BuildSupportFile(path, details);
                });
                Append(summary);
                command.Text = "Support file created.";
            }
            catch (Exception error)
            {
                command.Text = "Support file failed.";
                Append("Error: " + error.Message);
                ShowError("Could not create the support file", error.Message);
            }
        }
    }

    /// <summary>Write the support bundle to path.</summary>
    private string BuildSupportFile(string path, string details)
    {
        // Writes each report, the system summary, service events, recent logs and the on-screen
        // log into one zip, and returns a line with the path, entry count and size.
        string exe = Path.Combine(package, "RaldeDexWindowsAgent.exe");
        int files = 0;
        // An existing file is deleted first, because CreateNew fails on an existing path.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        using (FileStream target = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite))
        using (ZipArchive zip = new ZipArchive(target, ZipArchiveMode.Create))
        {
            // Each entry is written in full as it is created; files counts entries for the summary
            // line.
            Action<string, byte[]> addBytes = delegate(string name, byte[] data)
            {
                ZipArchiveEntry entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                using (System.IO.Stream stream = entry.Open()) { stream.Write(data, 0, data.Length); }
                files++;
            };
            // UTF-8 without a byte-order mark; null text gives an empty entry.
            Action<string, string> addText = delegate(string name, string text) { addBytes(name, new UTF8Encoding(false).GetBytes(text ?? "")); };

            addText("README.txt", "OT Cred support file\r\nCreated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + "\r\nComputer: " + Environment.MachineName + "\r\n\r\nstatus.json            enrollment status (no keys or tokens)\r\nupdates.json           installed and latest version\r\nrdp-gateway.json       RD Gateway sign-in settings\r\nwindows-accounts.json  local Windows accounts (names and SIDs)\r\nsystem.txt             Windows, OT Cred files, service, sign-in registration\r\nservice-events.txt     recent OT Cred service events\r\nlogs\\                   OT Cred logs of the last 14 days\r\ndevice-manager.txt     output shown in Device Manager's details\r\n");

            // The same agent commands Device Manager runs.
            string[][] reports = new[] {
                new[] { "status.json", "--status" },
                new[] { "updates.json", "--check-update" },
                new[] { "rdp-gateway.json", "--rdp-gateway status" },
                new[] { "windows-accounts.json", "--inventory" },
            };
            // Each report runs the agent with its argument; if the executable is absent these
            // entries are skipped, and the README still lists them.
            foreach (string[] report in reports)
            {
                if (File.Exists(exe))
                {
                    string captured;
                    RunQuiet(exe, report[1], out captured);
                    addText(report[0], captured);
                }
            }

            addText("system.txt", SystemSummary(exe));
            addText("service-events.txt", string.Join("\r\n", ServiceEvents(300)));

            string logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RaldeDex", "Logs");
            if (Directory.Exists(logs))
            {
                // Only .log files written in the last 14 days, newest first, at most 80 of them.
                foreach (FileInfo log in new DirectoryInfo(logs).GetFiles("*.log").Where(f => f.LastWriteTime > DateTime.Now.AddDays(-14)).OrderByDescending(f => f.LastWriteTime).Take(80))
                {
                    try
                    {
                        // ReadWrite and Delete sharing let the bundle read logs that a running
                        // service still has open.
                        using (FileStream input = new FileStream(log.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            // Large logs usually explain the failure at the end.
                            if (input.Length > 4 * 1024 * 1024)
                            {
                                // Files over 4 MiB are read from 4 MiB before the end, so only the
                                // tail goes into the zip.
                                input.Seek(-4 * 1024 * 1024, SeekOrigin.End);
                            }
                            byte[] content = new byte[input.Length - input.Position];
                            int read = 0;
                            // Read may return fewer bytes than asked, so it loops until the buffer
                            // is full or the stream ends.
                            while (read < content.Length)
                            {
                                int now = input.Read(content, read, content.Length - read);
                                if (now <= 0)
                                {
                                    break;
                                }
                                read += now;
                            }
                            addBytes("logs/" + log.Name, content);
                        }
                    }
                    catch (Exception error)
                    {
                        // An unreadable log is replaced by a text entry with the error, so one
                        // locked file doesn't fail the bundle.
                        addText("logs/" + log.Name + ".unreadable.txt", error.Message);
                    }
                }
            }
            addText("device-manager.txt", details);
        }
        // The size is read after the zip and stream are disposed, so it is the final length;
        // integer division rounds down, for example 1536000 bytes gives 1500 KB.
        return "Support file saved: " + path + " (" + files + " files, " + (new FileInfo(path).Length / 1024) + " KB).";
    }

    private string SystemSummary(string exe)
    {
        StringBuilder builder = new StringBuilder();
        // Names are padded to 32 characters, so values line up in one column.
        Action<string, string> add = delegate(string name, string value)
        {
            builder.AppendLine(name.PadRight(32) + value);
        };
        add("Computer", Environment.MachineName);
        add("Windows", WindowsVersion());
        add("64-bit", Environment.Is64BitOperatingSystem.ToString());
        add("Time zone", TimeZoneInfo.Local.DisplayName);
        add("Language", System.Globalization.CultureInfo.CurrentUICulture.Name);
        // Ui.K times 100, rounded to a whole percent.
        add("Display scale", ((int)Math.Round(Ui.K * 100)) + "%");
        add("Theme", Ui.Mode);

        string[] names = new[] {
            exe,
            Path.Combine(package, "SyvaNo.exe"),
            Path.Combine(package, "RaldeDexCredentialProvider.dll"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "RaldeDexCredentialProvider.dll"),
            Application.ExecutablePath,
        };
        foreach (string name in names)
        {
            try
            {
                // Each file reports its version, last write time and path. A missing file or a
                // read error becomes its own line instead of stopping the summary.
                if (File.Exists(name))
                {
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(name);
                    add(Path.GetFileName(name), info.FileVersion + "  " + new FileInfo(name).LastWriteTime.ToString("yyyy-MM-dd HH:mm") + "  " + name);
                }
                else
                {
                    add(Path.GetFileName(name), "missing: " + name);
                }
            }
            catch (Exception error)
            {
                add(Path.GetFileName(name), error.Message);
            }
        }

        try
        {
            using (ServiceController service = new ServiceController("RaldeDexAgent"))
            {
                // Reading Status throws when no such service exists, which the catch reports as
                // not installed.
                add("Service RaldeDexAgent", service.Status.ToString());
            }
        }
        catch (Exception)
        {
            add("Service RaldeDexAgent", "not installed");
        }

        try
        {
            // The 64-bit registry view is forced, so a 32-bit process still sees the 64-bit
            // machine key; a missing ProviderKey subkey gives False.
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(ProviderKey))
            {
                add("Sign-in tile registered", (key != null).ToString());
            }
        }
        catch (Exception error)
        {
            add("Sign-in tile registered", error.Message);
        }

        try
        {
            List<QueuedFile> queued = QueuedFiles();
            add("Queued for restart", queued.Count == 0 ? "none" : queued.Count + " queued, " + queued.Count(q => q.Needed) + " still needed (Windows has not restarted since they were queued)");
            foreach (QueuedFile entry in queued)
            {
                // An empty target marks a pending delete; otherwise Needed tells a replacement
                // still waiting for restart from one whose files already match.
                builder.AppendLine("    " + (entry.Target.Length == 0 ? "delete   " + entry.Source : (entry.Needed ? "replace  " : "same     ") + entry.Target + "  <-  " + entry.Source));
            }
        }
        catch (Exception error)
        {
            add("Queued for restart", error.Message);
        }
        // The snapshot's flag is three-state: no snapshot or no value gives unknown.
        add("Automatic updates", snap == null || !snap.AutoUpdate.HasValue ? "unknown" : (snap.AutoUpdate.Value ? "on" : "off"));
        return builder.ToString();
    }

    private void ChoosePackage()
    {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog())
        {
            dialog.Description = "Select the OT Cred build or package folder";
            dialog.SelectedPath = package;
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                package = dialog.SelectedPath;
                Append("Package folder: " + package);
                ShowPage("Set up", true);
            }
        }
    }

    private void SaveDetails()
    {
        using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Text file|*.txt", FileName = "RaldeDex-details.txt" })
        {
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                // Saves the same text the details panel shows.
                File.WriteAllText(dialog.FileName, output.Text);
            }
        }
    }

    private void Open(string target)
    {
        try
        {
            // Shell execution opens folders, documents or links in the program Windows associates
            // with them, rather than starting them as processes directly.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            ShowError("Cannot open " + target, error.Message);
        }
    }

    // Header chrome: a border under the bar, overview by default, view relayout.
    private void PaintTopBar(object s, PaintEventArgs e)  { using (Pen pen = new Pen(Ui.Line))  { e.Graphics.DrawLine(pen, 0, topBar.Height - 1, topBar.Width, topBar.Height - 1); } }
    /// <summary>
    /// Shows the Overview page; its sender and event arguments are not used.
    /// </summary>
    private void ShowOverview(object sender, EventArgs e)  { ShowPage("Overview"); }
    /// <summary>
    /// Both the bar and the form re-run LayoutTopBar, so the header fits after either resize.
    /// </summary>
    private void TopBarResized(object sender, EventArgs e)  { LayoutTopBar(); }
    private void FormResized(object sender, EventArgs e)  { LayoutTopBar(); }
    /// <summary>
    /// Each click toggles the details panel and its link text.
    /// </summary>
    private void DetailsLinkClicked(object sender, LinkLabelLinkClickedEventArgs e) { ShowDetails(!detailsPanel.Visible); }

    // Scroll state for the scroll bar.
    private int PageHeight()      { return pages.Height; }
    /// <summary>
    /// The visible height, which excludes the scroll bar and border area.
    /// </summary>
    private int ViewportHeight()     { return viewport.ClientSize.Height; }
    private int ScrollPosition()  { return scrollY; }
    /// <summary>
    /// Sets the scroll position at once, without easing.
    /// </summary>
    private void SetScrollPosition(int v)  { ScrollTo(v, false); }

    // Layout events: place the scroll bar, fit the page, re-apply the scroll.
    private void ViewportResized(object sender, EventArgs e)
    {
        // Pins the scroll bar to a 16-unit strip on the right edge, as tall as the viewport.
        pageBar.Bounds = new Rectangle(viewport.ClientSize.Width - Ui.S(16), 0, Ui.S(16), viewport.ClientSize.Height);
        FitCards();
        // After a resize the old position may lie past the new end, so it is applied again.
        ScrollTo(scrollY, false);
    }

    private void ViewportChanged(object sender, EventArgs e)
    {
        ScrollTo(scrollY, false); // the viewport may shrink or grow as the details region changes
        pageBar.Invalidate();
    }

    // The easing step; snaps to the target so the fractional steps terminate.
    private void SmoothTick(object sender, EventArgs e)
    {
        // Moves 35% of the remaining distance per tick. For example a gap of 100 moves 35, leaving
        // 65.
        int next = (scrollTarget - scrollY) * 35 / 100;
        // Integer division rounds toward zero, so a gap of 2 or less gives 0 in either direction;
        // a one-pixel step in the right direction makes sure the scroll reaches the target.
        if (next == 0) { next = Math.Sign(scrollTarget - scrollY); }
        ApplyScroll(scrollY + next);
        // The timer stops as soon as the position reaches the target.
        if (scrollY == scrollTarget) { smooth.Stop(); }
    }

    /// <summary>
    /// Event-handler wrapper that runs ApplyCompact; its arguments are not used.
    /// </summary>
    private void ApplyCompactLayout(object sender, EventArgs e)  { ApplyCompact(); }
}
