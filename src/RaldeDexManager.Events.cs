/*
 * Holds the manager window's page table, event handlers and small state holders. A static
 * constructor fills the page table once. Form events stop closing while the busy flag is set and
 * remove the message filter after close. A theme-change hook re-themes the window on the UI
 * thread. Button and timer handlers pass control to async methods of the class.
 */
using System;
using System.IO.Compression;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed partial class RaldeDexManager : Form, IMessageFilter
{
    static RaldeDexManager()
    {
        // Each row holds a page name, a subtitle and a glyph; the names "Overview" and "Updates"
        // are the strings the auto-refresh tick compares with currentPage.
        PageList = new string[,] {
            { "Overview", "Status and next step", "\uE80F" },
            { "Set up", "Install, link, repair", "\uE90F" },
            { "Windows accounts", "Accounts and passwords", "\uE716" },
            { "Remote access", "RD Gateway, certificate", "\uE774" },
            { "Updates", "Version and updates", "\uE895" },
            { "Help", "Problems and logs", "\uE9CE" } };
    }

    private void OnClosingWhileBusy(object sender, FormClosingEventArgs e)
    {
        if (busy)
        {
            Tell("A task is still running\n\nPlease wait for it to finish. If a QR window is open, close it first.");
            // Cancelling keeps the window open, so it can only close once busy is false.
            e.Cancel = true;
        }
    }

    private sealed class QueuedFile
    {
        public string Source;
        public string Target;
        public bool Needed;
    }

    private void ApplyTitleBar(object sender, EventArgs e)
    {
        Ui.TitleBar(this);
    }

    private sealed class BarState
    {
        public Panel bar;
        /// <summary>
        /// The handler is kept so DetachTheme can remove the same delegate it added.
        /// </summary>
        public UserPreferenceChangedEventHandler themeChanged;

        public void PaintTopBorder(object s, PaintEventArgs e)
        {
            using (System.Drawing.Pen pen = new System.Drawing.Pen(Ui.Line)) { e.Graphics.DrawLine(pen, 0, 0, bar.Width, 0); }
        }

        public void DetachTheme(object sender, FormClosedEventArgs e)
        {
            // SystemEvents is static, so a handler left attached would keep the closed form
            // reachable and still be raised.
            SystemEvents.UserPreferenceChanged -= themeChanged;
        }
    }

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // The event may arrive on another thread; BeginInvoke needs a live handle and queues
        // ReTheme on the UI thread without waiting.
        if (!this.IsDisposed && this.IsHandleCreated)
        {
            this.BeginInvoke(new Action(ReTheme));
        }
    }

    private async void RefreshAll(object sender, EventArgs e)
    {
        await RefreshStatus(true, true);
    }

    private async void OnAutoRefreshTick(object sender, EventArgs e)
    {
        // Because && binds tighter than ||, the two page tests form one clause, so the tick runs
        // only on Overview or Updates.
        if (busy || !ContainsFocus || currentPage != "Overview" && currentPage != "Updates")
        {
            return;
        }
        // Passes false for both flags, whereas the manual RefreshAll passes true for both.
        await RefreshStatus(false, false);
    }

    private void OnClosedRemoveFilter(object sender, FormClosedEventArgs e)
    {
        Application.RemoveMessageFilter(this);
    }

    private sealed class CheckAgainState
    {
        public RaldeDexManager owner;
        public Button again;

        public async void Run()
        {
            await owner.CheckAgain(again);
        }
    }

    private async void OnInstallAgent(object sender, EventArgs e)
    {
        await InstallAgent();
    }

    private async void OnStartService(object sender, EventArgs e)
    {
        await ControlService("Start");
    }

    private async void OnRestartService(object sender, EventArgs e)
    {
        await ControlService("Restart");
    }

    private async void OnOwnerQr(object sender, EventArgs e)
    {
        await Agent("Owner QR", "--owner-qr");
    }

    private async void OnReenroll(object sender, EventArgs e)
    {
        await ConfirmReenroll();
    }

    private async void OnInstallSignIn(object sender, EventArgs e)
    {
        await InstallSignIn();
    }
}
