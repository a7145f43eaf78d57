/*
 * Button handlers for the device manager window. Each handler is an async void wrapper that awaits
 * a Task so the window stays responsive. Most handlers build a command-line style argument string
 * and pass it with a title to Agent. Account actions first require a selected account, and actions
 * that change updates, passwords or Remote Desktop ask Confirm first. The gateway and certificate
 * handlers refresh their status display afterwards, whether or not the user confirmed.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class RaldeDexManager : Form, IMessageFilter
{
    async void InstallSignInClick()
    {
        await InstallSignIn();
    }

    async void InstallAgentClick()
    {
        await InstallAgent();
    }

    async void ShowOwnerQr()
    {
        await Agent("Owner QR", "--owner-qr");
    }

    async void CheckAgent()
    {
        await Agent("Link status", "--status");
    }

    async void SignInTileClick()
    {
        await InstallSignIn();
    }

    async void Reenroll()
    {
        await ConfirmReenroll();
    }

    async void UpdateAgent()
    {
        // Differs from FullUpdate only by adding --ui-only and by skipping the confirmation
        // prompt.
        await Agent("Update agent and Device Manager", "--package-update "+Quote(package)+" --ui-only");
    }

    async void FullUpdate()
    {
        if (!Confirm("Update all OT Cred components?\n\nFrom: "+package+"\n\nThe sign-in tile is replaced now. OT Cred asks for a Windows restart only if Windows does not let it replace a file that is in use.", "Update")) return;
        await Agent("Full update", "--package-update "+Quote(package));
    }

    async void RefreshAccounts()
    {
        await LoadAccounts();
    }

    async void CheckAccount()
    {
        // Without a selection nothing runs; the SelectedItem's ToString text becomes the quoted
        // account argument.
        if (account.SelectedItem==null){Tell("Choose an account first.");return;}
        await Agent("Check account","--account-check "+Quote(account.SelectedItem.ToString()));
    }

    async void ForgetSavedPassword()
    {
        if (account.SelectedItem==null){Tell("Choose an account first.");return;}
        var name=account.SelectedItem.ToString();
        if (!Confirm("Forget the saved Windows password for "+name+"?\n\nEveryone who signs in to "+name+" with OT Cred types the Windows password once at their next QR sign-in. The Windows account itself is not changed.","Forget password",true)) return;
        await Agent("Forget saved password","--forget-password "+Quote(name));
    }

    async void ApplyRdpGateway()
    {
        if (string.IsNullOrWhiteSpace(gatewayIps.Text)){Tell("Enter the RD Gateway address first\n\nRD Gateway Manager shows it on its Start page.");return;}
        // The recovery switch, and its wording in the prompt, are added only when recoveryIps is
        // non-blank; both fields are trimmed before use.
        if (Confirm("Turn on sign-in through the RD Gateway "+gatewayIps.Text.Trim()+"?\n\nAfter this, Remote Desktop to this computer works only through the gateway"+(string.IsNullOrWhiteSpace(recoveryIps.Text)?"":" and from "+recoveryIps.Text.Trim())+". You can turn it off here at any time.","Turn on"))
            await Agent("Turn on RD Gateway sign-in","--rdp-gateway "+Quote(gatewayIps.Text.Trim())+(string.IsNullOrWhiteSpace(recoveryIps.Text)?"":" --recovery "+Quote(recoveryIps.Text.Trim())));
        // Runs even when the prompt was declined, so the gateway status is re-read either way.
        await ShowGatewayStatus();
    }

    async void RemoveRdpGateway()
    {
        if (Confirm("Turn off sign-in through the RD Gateway?\n\nThe previous Remote Desktop settings are restored.","Turn off"))
            await Agent("Turn off RD Gateway sign-in","--rdp-gateway off");
        await ShowGatewayStatus();
    }

    async Task RestoreRdpCertificate()
    {
        // Restore runs on a thread-pool thread to keep the window responsive; its result is passed
        // to Append.
        Append(await Task.Run(() => RdpCertificate.Restore()));
    }

    async void InstallWindowsCertificate()
    {
        // Agent is started through Task.Run inside Work; the certificate status below is refreshed
        // whether or not the user confirmed.
        if (Confirm("Use Windows' own certificate for Remote Desktop?\n\nOT Cred stops using its own or the company certificate on this computer. Connections by name will then show a certificate error.", "Use Windows' certificate", true))
            await Work("Use Windows' own certificate", () => Task.Run(() => Agent("Use Windows' own certificate", "--windows-rdp-certificate")));
        ShowRdpCertificateStatus();
    }
}
