/*
 * Tests, one at a time, the rules the window's jobs rest on. These are: how the agent's answers
 * become a Snapshot, the order of the re-enrollment steps, message rewriting, queued file
 * replacements, output shortening, command-line quoting, name and address checks, and certificate
 * loading. Window members are reached by name, through Window.Call on a running window or
 * Window.Static without one, and their results are cast to the expected types. Certificates and
 * PFX files are built on the spot with Mono.Security from two fixed RSA keys and written to temp
 * files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

// The rules, branches and error paths the jobs rest on.
[Collection("window")]
public class RuleTests
{
    public RuleTests() { Window.Reset(); }

    /// <summary>
    /// Calls Gather after each change to the agent's stored state. It checks how each agent answer
    /// maps to a Snapshot, from no service at all to a ready, enrolled computer and on to each
    /// failure.
    /// </summary>
    [Fact]
    public void GatherReadsEachAnswerOfTheAgent()
    {
        Window.Run(async w =>
        {
            Func<Snapshot> gather = () => (Snapshot)w.Call("Gather", false);
            Snapshot s = gather();
            Assert.False(s.ServiceInstalled);
            Assert.Equal("none", s.Enrollment);

            Window.Ready();
            s = gather();
            Assert.True(s.Ready);
            Assert.Equal("active", s.Enrollment);
            Assert.Equal("root", s.OwnerName);
            Assert.NotNull(s.LastContact);

            // With revoked true, the agent's --status reports enrollmentStatus "revoked", and
            // Gather turns that into reenroll with a detail naming the portal.
            Window.Edit("revoked", true);
            s = gather();
            Assert.Equal("reenroll", s.Enrollment);
            Assert.Contains("revoked in the portal", s.EnrollmentDetail);

            Window.Edit("revoked", false);
            // retired leaves enrollmentStatus active in the agent's answer, so only the detail
            // tells this case apart.
            Window.Edit("retired", true);
            Assert.Contains("retired this computer's enrollment", gather().EnrollmentDetail);

            Window.Edit("retired", false);
            Window.Edit("enrollment", "pending");
            Assert.Equal("pending", gather().Enrollment);

            // A stored machine that differs from MachineIdentity makes --status throw "This
            // computer's identity changed; explicit re-enrollment required.", and Gather reads
            // that as reenroll.
            Window.Edit("machine", "another computer");
            s = gather();
            Assert.Equal("reenroll", s.Enrollment);
            Assert.Contains("identity changed", s.EnrollmentDetail);

            // Stop sets CurrentState to Stopped, after which --status fails in RequireRunning.
            // Gather passes that message on unchanged, with the enrollment unknown.
            using (ServiceController service = new ServiceController("RaldeDexAgent")) service.Stop();
            s = gather();
            Assert.Equal("unknown", s.Enrollment);
            Assert.Equal("The OT Cred service is not running. Start it first.", s.EnrollmentDetail);

            // The temp folder is expected to hold no agent executable, so Gather reports the agent
            // file as missing.
            w.Set("package", Path.GetTempPath());
            s = gather();
            Assert.Equal("unknown", s.Enrollment);
            Assert.Contains("agent file is missing", s.EnrollmentDetail);
            // The await only makes the lambda async; every check above runs synchronously.
            await Task.Yield();
        });
    }

    /// <summary>
    /// Runs ReenrollmentWorkflow with four fake steps: stop, enroll, start and owner. Each step
    /// yields, records its name, and throws "&lt;name&gt; failed" when told to. The helper returns
    /// the names in the order they ran and stores any exception the workflow throws in thrown[0],
    /// which is written only on failure.
    /// </summary>
    private static async Task<List<string>> Reenroll(bool enrollFails, bool startFails, Exception[] thrown)
    {
        List<string> steps = new List<string>();
        Func<string, bool, Func<Task>> step = (name, fails) => async () =>
        {
            // Yielding first makes each step finish asynchronously, so the workflow has to await
            // it for its name to be recorded.
            await Task.Yield();
            steps.Add(name);
            if (fails) throw new InvalidOperationException(name + " failed");
        };
        try { await (Task)Window.Static("ReenrollmentWorkflow", step("stop", false), step("enroll", enrollFails), step("start", startFails), step("owner", false)); }
        catch (Exception e) { thrown[0] = e; }
        return steps;
    }

    /// <summary>
    /// Whatever fails, start still runs after enroll, and any failure skips owner. A single failure
    /// is rethrown as itself, and two failures come back as one AggregateException, with enroll's
    /// error before start's.
    /// </summary>
    [Fact]
    public async Task ReenrollmentRestartsTheServiceWhateverFails()
    {
        Exception[] thrown = new Exception[1];
        // thrown starts empty and this first run fails nowhere, so it must stay null. Each later
        // run fails and overwrites it.
        Assert.Equal(new[] { "stop", "enroll", "start", "owner" }, await Reenroll(false, false, thrown));
        Assert.Null(thrown[0]);

        Assert.Equal(new[] { "stop", "enroll", "start" }, await Reenroll(true, false, thrown));
        Assert.IsType<InvalidOperationException>(thrown[0]);
        Assert.Equal("enroll failed", thrown[0].Message);

        Assert.Equal(new[] { "stop", "enroll", "start" }, await Reenroll(false, true, thrown));
        Assert.Equal("start failed", thrown[0].Message);

        await Reenroll(true, true, thrown);
        AggregateException both = Assert.IsType<AggregateException>(thrown[0]);
        Assert.Equal(new[] { "enroll failed", "start failed" }, both.InnerExceptions.Select(e => e.Message));
    }

    /// <summary>
    /// Messages the window knows get a next step appended: revocation points to re-enrollment, a
    /// WinHTTP name error to the DNS servers, a failed HTTPS request to the internet connection,
    /// and missing rights to Run as administrator. Any other message comes back unchanged, and null
    /// becomes an empty string.
    /// </summary>
    [Fact]
    public void FriendlyErrorAddsWhatToDo()
    {
        Func<string, string> friendly = m => (string)Window.Static("FriendlyError", m);
        Assert.EndsWith("Go to Set up › Enroll this computer again.", friendly("Device revoked by the portal"));
        Assert.Contains("set this computer's DNS servers", friendly("WinHTTP 12007 name not resolved"));
        Assert.EndsWith("OT Cred could not reach its server. Check this computer's internet connection and try again.", friendly("HTTPS request failed: 500"));
        Assert.EndsWith("(right-click › Run as administrator).", friendly("Administrator rights are required"));
        Assert.Equal("Something else", friendly("Something else"));
        Assert.Equal("", friendly(null));
    }

    /// <summary>
    /// Only the agent's wordings for a lost enrollment count: re-enrollment required, revoked, and
    /// reset device identity. A stopped service does not count, and neither does null.
    /// </summary>
    [Fact]
    public void NeedsReenrollmentOnlyForTheAgentsReasons()
    {
        Func<string, bool> needs = m => (bool)Window.Static("NeedsReenrollment", m);
        Assert.True(needs("OT Cred: Explicit re-enrollment required."));
        Assert.True(needs("Device revoked"));
        Assert.True(needs("call reset device identity first"));
        Assert.False(needs("The OT Cred service is not running."));
        Assert.False(needs(null));
    }

    /// <summary>
    /// QueuedPath strips a leading *1 or ! and the \??\ prefix, so both examples end as plain drive
    /// paths.
    /// </summary>
    [Fact]
    public void QueuedFilesFlagWhatARestartStillReplaces()
    {
        Assert.Equal(@"C:\Windows\x.dll", Window.Static("QueuedPath", @"*1\??\C:\Windows\x.dll"));
        Assert.Equal(@"C:\y.dll", Window.Static("QueuedPath", @"!\??\C:\y.dll"));
        Assert.Equal("", Window.Static("QueuedPath", new object[] { null }));

        string dir = Path.Combine(Path.GetTempPath(), "RaldeDex-queued");
        Directory.CreateDirectory(dir);
        string newer = Path.Combine(dir, "new.dll"), older = Path.Combine(dir, "old.dll"), same = Path.Combine(dir, "same.dll");
        File.WriteAllText(newer, "new");
        File.WriteAllText(older, "old");
        File.WriteAllText(same, "new");
        // PendingFileRenameOperations holds source and target pairs. A target starting with !
        // replaces an existing file, and an empty target deletes the source. The pairs here are
        // new.dll onto old.dll, new.dll onto same.dll, a.dll onto b.dll under C:\other, and a
        // deletion of old.dll.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
            key.SetValue("PendingFileRenameOperations", new[] { @"\??\" + newer, "!" + older, @"\??\" + newer, "!" + same,
                @"\??\C:\other\a.dll", @"!C:\other\b.dll", @"\??\" + older, "" }, RegistryValueKind.MultiString);
        try
        {
            IList queued = (IList)Window.Static("QueuedFiles");
            Func<int, bool> needed = i => (bool)queued[i].GetType().GetField("Needed").GetValue(queued[i]);
            // Three entries are expected, and only the first needs the restart: new.dll and
            // old.dll differ in content, while same.dll already holds what new.dll would put
            // there.
            Assert.Equal(3, queued.Count);
            Assert.True(needed(0));
            Assert.False(needed(1));
            Assert.False(needed(2));
        }
        finally
        {
            // The key is removed again so the queued pairs do not reach later tests that read the
            // same registry.
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Control\Session Manager", false);
        }
    }

    /// <summary>
    /// Shorten turns CRLF into LF and drops the trailing newline. Twenty lines keep only the last
    /// twelve (9 to 20), after an ellipsis line and before a pointer to Show details. A
    /// 1500-character line keeps its last 1200 characters after the ellipsis, with the same
    /// pointer.
    /// </summary>
    [Fact]
    public void ShortenKeepsTheLastLines()
    {
        Func<string, string> shorten = m => (string)Window.Static("Shorten", m);
        Assert.Equal("one\ntwo", shorten("one\r\ntwo\n"));
        string many = string.Join("\n", Enumerable.Range(1, 20));
        Assert.Equal("…\n" + string.Join("\n", Enumerable.Range(9, 12)) + "\n\nThe full output is under Show details.", shorten(many));
        string wide = shorten(new string('x', 1500));
        Assert.Equal("…" + new string('x', 1200) + "\n\nThe full output is under Show details.", wide);
    }

    /// <summary>
    /// Quote removes quotes inside the path and doubles a trailing backslash. Under the Windows
    /// command-line rules, a backslash right before the closing quote would escape that quote, so
    /// C:\dir\ becomes "C:\dir\\".
    /// </summary>
    [Fact]
    public void QuoteDropsQuotesAndDoublesTrailingBackslashes()
    {
        Assert.Equal("\"C:\\My Package\"", Window.Static("Quote", "C:\\My \"Package\""));
        Assert.Equal("\"C:\\dir\\\\\"", Window.Static("Quote", "C:\\dir\\"));
    }

    /// <summary>
    /// Ready needs the service running, the enrollment active, the tile installed and no restart
    /// pending. ContactStale turns true somewhere between 14 and 16 minutes after the last contact,
    /// and only while the service runs.
    /// </summary>
    [Fact]
    public void SnapshotReadyAndStaleContact()
    {
        Snapshot s = new Snapshot { ServiceRunning = true, Enrollment = "active", TileInstalled = true, LastContact = DateTime.UtcNow.AddMinutes(-14) };
        Assert.True(s.Ready);
        Assert.False(s.ContactStale);
        s.RestartPending = true;
        Assert.False(s.Ready);
        s.LastContact = DateTime.UtcNow.AddMinutes(-16);
        Assert.True(s.ContactStale);
        s.ServiceRunning = false;
        Assert.False(s.ContactStale);
        Assert.False(new Snapshot { ServiceRunning = true, Enrollment = "pending", TileInstalled = true }.Ready);
    }

    /// <summary>
    /// ValidIps accepts a comma-separated list of IPv4 addresses and host names, with spaces
    /// allowed after the commas. An empty text fails, as does a trailing comma that leaves an empty
    /// item, or an item with a space or ! inside.
    /// </summary>
    [Fact]
    public void ValidIpsTakesNamesAndAddressesSeparatedByCommas()
    {
        Func<string, bool> valid = t => (bool)Window.Static("ValidIps", t);
        Assert.True(valid("10.0.0.5, rdg.office.example.com"));
        Assert.False(valid(""));
        Assert.False(valid("rdg.office.example.com,"));
        Assert.False(valid("not an address!"));
    }

    /// <summary>
    /// ParseNames splits the list and drops a name's trailing dot. It removes a repeat that differs
    /// only in case and keeps the first spelling, so pc02 falls behind PC02. It refuses IP
    /// addresses, wildcards, blank input and more than 20 names (21 are given here).
    /// </summary>
    [Fact]
    public void ParseNamesRefusesWhatIsNoComputerName()
    {
        Assert.Equal(new[] { "pc01.example.com", "PC02" }, RdpCertificate.ParseNames("pc01.example.com. PC02; pc02"));
        Assert.Contains("not IP addresses", Assert.Throws<InvalidOperationException>(() => RdpCertificate.ParseNames("10.0.0.5")).Message);
        Assert.Contains("is not a valid computer name", Assert.Throws<InvalidOperationException>(() => RdpCertificate.ParseNames("*.example.com")).Message);
        Assert.Contains("Enter the name", Assert.Throws<InvalidOperationException>(() => RdpCertificate.ParseNames(" ")).Message);
        Assert.Contains("at most 20", Assert.Throws<InvalidOperationException>(() => RdpCertificate.ParseNames(string.Join(",", Enumerable.Range(0, 21).Select(i => "pc" + i)))).Message);
    }

    /// <summary>
    /// Every test certificate carries Key as its public key. Self-signed ones are signed with Key,
    /// and all others with Authority.
    /// </summary>
    private static readonly RSA Key = new RSACryptoServiceProvider(1024), Authority = new RSACryptoServiceProvider(1024);

    /// <summary>
    /// Builds an X.509 v3 certificate valid from ten days ago to validDays from now, so a negative
    /// validDays gives an expired one. The names become DNS entries of a subject alternative name
    /// extension, and with no names there is no extension.
    /// </summary>
    private static byte[] Certificate(string subject, string issuer, int validDays, params string[] names)
    {
        Mono.Security.X509.X509CertificateBuilder builder = new Mono.Security.X509.X509CertificateBuilder(3);
        builder.SerialNumber = Guid.NewGuid().ToByteArray();
        builder.SubjectName = subject;
        builder.IssuerName = issuer;
        builder.NotBefore = DateTime.UtcNow.AddDays(-10);
        builder.NotAfter = DateTime.UtcNow.AddDays(validDays);
        builder.SubjectPublicKey = Key;
        builder.Hash = "SHA256";
        if (names.Length > 0) builder.Extensions.Add(new Mono.Security.X509.Extensions.SubjectAltNameExtension(null, names, null, null));
        return builder.Sign(subject == issuer ? Key : Authority);
    }

    /// <summary>
    /// Names lists the alternative names in order and falls back to the CN (pc02) when there are
    /// none. A wildcard covers exactly one label: rdg.office.example.com matches, but a deeper name
    /// and the bare domain do not. PC01 matching pc01 shows that case is ignored.
    /// </summary>
    [Fact]
    public void NamesAndHostnameMatchWithWildcards()
    {
        X509Certificate2 cert = new X509Certificate2(Certificate("CN=pc01", "CN=Test CA", 30, "*.office.example.com", "pc01"));
        Assert.Equal(new[] { "*.office.example.com", "pc01" }, RdpCertificate.Names(cert));
        Assert.True(cert.MatchesHostname("rdg.office.example.com"));
        Assert.True(cert.MatchesHostname("PC01"));
        Assert.False(cert.MatchesHostname("a.rdg.office.example.com"));
        Assert.False(cert.MatchesHostname("office.example.com"));
        Assert.Equal(new[] { "pc02" }, RdpCertificate.Names(new X509Certificate2(Certificate("CN=pc02", "CN=Test CA", 30))));
    }

    /// <summary>
    /// Writes a PKCS#12 file with an empty password to a new temp file and returns its path. With
    /// withKey, Key goes in as a shrouded key bag whose local key id is 1.
    /// </summary>
    private static string Pfx(byte[] certificate, bool withKey)
    {
        Mono.Security.X509.PKCS12 pfx = new Mono.Security.X509.PKCS12 { Password = "" };
        pfx.AddCertificate(new Mono.Security.X509.X509Certificate(certificate));
        if (withKey) pfx.AddPkcs8ShroudedKeyBag(Key, new Hashtable { { Mono.Security.X509.PKCS9.localKeyId, new ArrayList { new byte[] { 1 } } } });
        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, pfx.GetBytes());
        return file;
    }

    /// <summary>
    /// A valid certificate from another issuer, with its key, loads and keeps the private key. The
    /// refusals cover an expired certificate (validDays -1), a self-signed one (subject equals
    /// issuer) and a file without a key.
    /// </summary>
    [Fact]
    public void LoadRefusesExpiredSelfSignedAndKeylessFiles()
    {
        Assert.True(RdpCertificate.Load(Pfx(Certificate("CN=pc01", "CN=Test CA", 30), true), null, null)[0].HasPrivateKey);
        Func<string, string> refusal = file => Assert.Throws<InvalidOperationException>(() => RdpCertificate.Load(file, null, null)).Message;
        Assert.StartsWith("This certificate is expired or not valid yet", refusal(Pfx(Certificate("CN=pc01", "CN=Test CA", -1), true)));
        Assert.StartsWith("This is a self-signed certificate.", refusal(Pfx(Certificate("CN=pc01", "CN=pc01", 30), true)));
        Assert.Equal("The PFX file contains no certificate with a private key.", refusal(Pfx(Certificate("CN=pc01", "CN=Test CA", 30), false)));
    }
}
