// Stand-in for the OT Cred agent RaldeDexWindowsAgent.exe, for running Device Manager where the
// agent and its server cannot be had. It answers only the commands Device Manager calls, in the
// form Device Manager reads. Its state lives in the data folder (agent-state.json) and changes only
// through these commands; what only the OT Cred server could say is a value a tester edits there:
// "latestVersion" (the newest version), "revoked" and "retired" (the portal removed this computer),
// "savedPasswords" (accounts whose Windows password OT Cred keeps). The server is not rebuilt:
// showing the owner QR completes the enrollment.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal static class Program
{
    const string Service = "RaldeDexAgent";
    const string ProviderKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\{5D3E8C1A-7B2F-4C6D-9A41-0E6F2B8D3C71}";
    const string Tile = "RaldeDexCredentialProvider.dll";
    static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RaldeDex");
    static readonly string StateFile = Path.Combine(Data, "agent-state.json");
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static Dictionary<string, object> state;

    static int Main(string[] args)
    {
        Directory.CreateDirectory(Path.Combine(Data, "Logs"));
        state = File.Exists(StateFile) ? Json.DeserializeObject(File.ReadAllText(StateFile)) as Dictionary<string, object> : null;
        if (state == null) state = new Dictionary<string, object>();
        Log(string.Join(" ", args));
        try
        {
            int code = Run(args);
            File.WriteAllText(StateFile, Json.Serialize(state));
            return code;
        }
        catch (Exception ex)
        {
            Log("error: " + ex.Message);
            Console.WriteLine("OT Cred: " + ex.Message);
            return 1;
        }
    }

    static int Run(string[] args)
    {
        string command = args.Length > 0 ? args[0] : "";
        string value = args.Length > 1 ? args[1] : "";
        switch (command)
        {
            case "--status": return Status();
            case "--check-update": return Print(UpdateInfo());
            case "--install-update": return InstallUpdate();
            case "--inventory": return Print(Accounts().Select(a => new Dictionary<string, object> { { "username", a[0] }, { "uid", a[1] }, { "accountSid", a[2] } }).ToArray());
            case "--owner-qr": return OwnerQr();
            case "--reenroll": return Reenroll();
            case "--setup": return Say(InstallService("Setup"));
            case "--package-self-update": InstallAgent(value); return Say(InstallService("Agent " + state["installedVersion"] + " installed from " + value));
            case "--package-install": return Say(InstallTile(value));
            case "--package-update": InstallAgent(value); return Say(args.Contains("--ui-only") ? "Agent and Device Manager updated to " + state["installedVersion"] + "." : "Agent updated to " + state["installedVersion"] + ". " + InstallTile(value));
            case "--account-check": return AccountCheck(value);
            case "--forget-password": return ForgetPassword(value);
            case "--rdp-gateway": return Gateway(args);
            case "--windows-rdp-certificate": return WindowsCertificate();
        }
        Console.WriteLine("OT Cred: unknown command " + command);
        return 2;
    }

    static int Print(object value)
    {
        Console.WriteLine(Json.Serialize(value));
        return 0;
    }

    static int Say(string text)
    {
        Console.WriteLine(text);
        Event(text);
        return 0;
    }

    static string Text(string name)
    {
        object value;
        return state.TryGetValue(name, out value) && value != null ? value.ToString() : "";
    }

    static bool Flag(string name)
    {
        object value;
        return state.TryGetValue(name, out value) && true.Equals(value);
    }

    static void Log(string line)
    {
        File.AppendAllText(Path.Combine(Data, "Logs", "agent-" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
    }

    // Service events go to the Application log under the source RaldeDexAgent.
    static void Event(string text)
    {
        if (!EventLog.SourceExists(Service)) EventLog.CreateEventSource(Service, "Application");
        EventLog.WriteEntry(Service, text, EventLogEntryType.Information);
    }

    static bool Running()
    {
        try { using (ServiceController service = new ServiceController(Service)) return service.Status == ServiceControllerStatus.Running; }
        catch (InvalidOperationException) { return false; }
    }

    static void RequireRunning()
    {
        if (!Running()) throw new InvalidOperationException("The OT Cred service is not running. Start it first.");
    }

    // What identifies this computer; a changed value (a clone, new hardware) needs a new enrollment.
    static string MachineIdentity()
    {
        // Windows has no /etc/machine-id; this stub takes the identity from that file and the host
        // name, so a host without the file is known by its name alone.
        string id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
        return Environment.MachineName + "/" + id;
    }

    static int Status()
    {
        RequireRunning();
        if (Text("deviceId").Length > 0 && Text("machine") != MachineIdentity())
            throw new InvalidOperationException("This computer's identity changed; explicit re-enrollment required.");
        string enrollment = Flag("revoked") ? "revoked" : Text("enrollment");
        if (enrollment == "active") state["lastContact"] = DateTime.UtcNow.ToString("o");
        return Print(new Dictionary<string, object> {
            { "enrollmentStatus", enrollment }, { "retired", Flag("retired") }, { "deviceId", Text("deviceId") },
            { "ownerName", Text("ownerName") }, { "lastContact", Text("lastContact").Length > 0 ? Text("lastContact") : null } });
    }

    static int Reenroll()
    {
        state["deviceId"] = Guid.NewGuid().ToString("N").Substring(0, 12);
        state["machine"] = MachineIdentity();
        state["enrollment"] = "pending";
        state["revoked"] = false;
        state["retired"] = false;
        state["ownerName"] = "";
        state.Remove("lastContact");
        return Say("New identity for this computer: device " + state["deviceId"] + ". Waiting for the owner's approval.");
    }

    static int OwnerQr()
    {
        RequireRunning();
        if (Text("deviceId").Length == 0 || Text("machine") != MachineIdentity()) Reenroll();
        if (Flag("revoked") || Flag("retired")) throw new InvalidOperationException("Device revoked. This computer must be enrolled again.");
        Console.WriteLine("Owner QR for device " + state["deviceId"] + ": otcred://enroll/" + state["deviceId"]);
        state["enrollment"] = "active";
        state["ownerName"] = Environment.UserName;
        state["lastContact"] = DateTime.UtcNow.ToString("o");
        return Say("The owner " + state["ownerName"] + " approved device " + state["deviceId"] + ".");
    }

    static string Version(string package)
    {
        string exe = Path.Combine(package, "RaldeDexWindowsAgent.exe");
        if (!File.Exists(exe)) throw new FileNotFoundException("The package folder has no RaldeDexWindowsAgent.exe: " + package);
        return FileVersionInfo.GetVersionInfo(exe).FileVersion;
    }

    static void InstallAgent(string package)
    {
        state["installedVersion"] = Version(package);
        if (Text("latestVersion").Length == 0) state["latestVersion"] = state["installedVersion"];
    }

    static string InstallService(string what)
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + Service))
        {
            key.SetValue("ImagePath", Quote(typeof(Program).Assembly.Location) + " --service");
            key.SetValue("Start", 2, RegistryValueKind.DWord);
            if (key.GetValue("CurrentState") == null) key.SetValue("CurrentState", (int)ServiceControllerStatus.Stopped, RegistryValueKind.DWord);
        }
        return what + ": the OT Cred service " + Service + " is installed.";
    }

    static string Quote(string path)
    {
        return "\"" + path + "\"";
    }

    // Registers the sign-in tile and puts its file where Windows loads it from.
    static string InstallTile(string package)
    {
        string source = Path.Combine(package, Tile), target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), Tile);
        if (!File.Exists(source)) throw new FileNotFoundException("The package folder has no " + Tile + ": " + package);
        if (Path.GetFullPath(source) != Path.GetFullPath(target)) File.Copy(source, target, true);
        using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(ProviderKey))
            key.SetValue("", "OT Cred");
        return "The OT Cred sign-in tile is installed.";
    }

    static Dictionary<string, object> UpdateInfo()
    {
        string installed = Text("installedVersion"), latest = Text("latestVersion");
        bool automatic;
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\RaldeDex"))
            automatic = key == null || !0.Equals(key.GetValue("AutomaticUpdates"));
        bool newer = installed.Length > 0 && latest.Length > 0 && new Version(latest) > new Version(installed);
        return new Dictionary<string, object> {
            { "installed", installed }, { "available", latest }, { "updateAvailable", newer }, { "automaticUpdates", automatic },
            { "detail", installed.Length == 0 ? "The OT Cred agent is not installed." : "" } };
    }

    static int InstallUpdate()
    {
        // The update only records latestVersion as installed; no package is fetched or run.
        if (!true.Equals(UpdateInfo()["updateAvailable"])) return Say("OT Cred is up to date (" + Text("installedVersion") + ").");
        state["installedVersion"] = Text("latestVersion");
        return Say("OT Cred " + state["installedVersion"] + " installed.");
    }

    // This computer's local accounts: the administrator and the people's accounts.
    static List<string[]> Accounts()
    {
        string machine = MachineIdentity();
        uint hash = (uint)machine.Aggregate(17, (h, c) => h * 31 + c);
        List<string[]> result = new List<string[]>();
        foreach (string line in File.ReadAllLines("/etc/passwd"))
        {
            string[] f = line.Split(':');
            int uid;
            if (f.Length < 7 || !int.TryParse(f[2], out uid) || (uid != 0 && (uid < 1000 || uid >= 60000))) continue;
            // The SID is made up from the machine hash: uid 0 gets RID 500, the built-in Windows
            // Administrator's, and uid 1000 gets S-1-5-21-<hash>-1000.
            result.Add(new[] { f[0], uid.ToString(), "S-1-5-21-" + hash + "-" + (uid == 0 ? 500 : uid) });
        }
        return result;
    }

    static List<string> Saved()
    {
        object value;
        // JavaScriptSerializer reads a JSON array as object[]; a savedPasswords written as
        // anything else counts as no saved passwords.
        return state.TryGetValue("savedPasswords", out value) && value is object[] ? ((object[])value).Select(v => v.ToString()).ToList() : new List<string>();
    }

    static int AccountCheck(string name)
    {
        string[] account = Accounts().FirstOrDefault(a => string.Equals(a[0], name, StringComparison.OrdinalIgnoreCase));
        if (account == null) throw new InvalidOperationException("There is no Windows account " + name + " on this computer.");
        Console.WriteLine(account[0] + ": local Windows account, SID " + account[2] + ".");
        Console.WriteLine("Saved Windows password: " + (Saved().Contains(account[0]) ? "yes" : "no (asked once at the next QR sign-in)") + ".");
        return 0;
    }

    static int ForgetPassword(string name)
    {
        List<string> saved = Saved();
        bool had = saved.Remove(name);
        state["savedPasswords"] = saved.ToArray();
        return Say(had ? "The saved Windows password for " + name + " is forgotten." : "No Windows password was saved for " + name + ".");
    }

    static int Gateway(string[] args)
    {
        string value = args.Length > 1 ? args[1] : "status";
        if (value == "off")
        {
            state["gateway"] = "";
            state["recovery"] = "";
            Event("Sign-in through the RD Gateway is off.");
        }
        else if (value != "status")
        {
            int recovery = Array.IndexOf(args, "--recovery");
            state["gateway"] = value;
            state["recovery"] = recovery > 0 && recovery + 1 < args.Length ? args[recovery + 1] : "";
            Event("Sign-in through the RD Gateway " + value + " is on.");
        }
        return Print(new Dictionary<string, object> {
            { "enabled", Text("gateway").Length > 0 }, { "gateway", Text("gateway") }, { "recovery", Text("recovery") }, { "restartRequired", false } });
    }

    static int WindowsCertificate()
    {
        // Only the registry value is removed; with it gone, the Management stub falls back to its
        // self-signed certificate.
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp", true))
            if (key != null) key.DeleteValue("SSLCertificateSHA1Hash", false);
        return Say("Remote Desktop uses Windows' own certificate again.");
    }
}
