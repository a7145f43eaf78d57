/*
 * Installs and binds a TLS certificate for the Remote Desktop listener on this machine, either
 * from a certificate file (PEM or PFX) or by creating a self-signed one with a machine key. A file
 * goes through Load, which turns PEM text into a certificate with its key through the nested Pem
 * builder or reads a PFX, and CheckChain then validates the chain. Use or CreateOwn puts the
 * certificates into the local machine stores and then calls Bind. Bind grants NETWORK SERVICE read
 * access to the key file, saves the previous listener thumbprint once to a JSON backup, and writes
 * the new thumbprint through WMI. Restore reads that backup to go back, while Status,
 * ExportCurrent and CurrentIsOwn read the listener's current thumbprint; static fields hold the
 * last inspected bundle and a cancellation source that marks a creation in progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.Win32;

internal static class RdpCertificate
{
    /// <summary>
    /// Required application policy when CheckChain builds a chain, and the extended key usage put
    /// into certificates made by CreateOwn.
    /// </summary>
    const string ServerAuth = "1.3.6.1.5.5.7.3.1";
    /// <summary>
    /// Friendly name that marks self-created certificates; CurrentIsOwn, Status and
    /// RemoveOldOwnCertificates recognise them only by this value, so changing it orphans earlier
    /// certificates.
    /// </summary>
    public const string OwnFriendlyName = "OT Cred Remote Desktop";
    /// <summary>
    /// Validity in years of certificates made by CreateOwn, counted from the moment of creation.
    /// </summary>
    public const int CreateValidYears = 5;
    /// <summary>
    /// Registry key under HKEY_LOCAL_MACHINE that holds the gateway names list read by GatewayNames
    /// and written by SetGatewayNames.
    /// </summary>
    const string SettingsKey = @"SOFTWARE\RaldeDex";
    /// <summary>
    /// Bundle last loaded by Inspect, kept so ApplyCertificate can install the chain that came with
    /// the same leaf instead of the leaf alone.
    /// </summary>
    static X509Certificate2Collection inspected;
    /// <summary>
    /// Non-null between Begin and End; Locked reports whether it is set.
    /// </summary>
    static System.Threading.CancellationTokenSource creating;
    /// <summary>
    /// Backup file under the common application data folder; its presence means a previous
    /// thumbprint is already saved, so Bind writes it only once and Restore deletes it.
    /// </summary>
    static string BackupPath
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RaldeDex", "RdpCertificate-backup.json"); }
    }

    public static bool IsPem(string path)
    {
        // Files over 4 MB are refused before any text is read; Load calls this first, so the limit
        // also guards it.
        if (new FileInfo(path).Length > 4 * 1024 * 1024)
        {
            throw new InvalidOperationException("The certificate file is larger than 4 MB.");
        }
        string text = File.ReadAllText(path);
        // Any file containing a PEM certificate header counts as PEM; Load handles everything else
        // as PFX.
        return text.Contains("-----BEGIN CERTIFICATE-----");
    }

    public static bool PemHasKey(string path)
    {
        // Matches PKCS#8, RSA, EC and encrypted key headers; unlike IsPem it applies no size
        // check.
        return Regex.IsMatch(File.ReadAllText(path), @"-----BEGIN (RSA |EC |ENCRYPTED )?PRIVATE KEY-----");
    }

    public static X509Certificate2Collection Load(string certificatePath, string keyPath, string pfxPassword)
    {
        // The result always has the certificate with the private key at index 0 and the other
        // certificates after it, which CheckChain and Use rely on.
        X509Certificate2Collection bundle;
        if (IsPem(certificatePath))
        {
            string certificateText = File.ReadAllText(certificatePath);
            // Without a separate key path the key is sought in the certificate file itself, so a
            // combined PEM with certificate and key works.
            bundle = Pem.Build(certificateText, string.IsNullOrEmpty(keyPath)
                ? certificateText
                : File.ReadAllText(keyPath));
        }
        else
        {
            X509Certificate2Collection imported = new X509Certificate2Collection();
            // Exportable is requested because Use later exports the bundle to an in-memory PFX to
            // move it into the machine key set.
            imported.Import(certificatePath, pfxPassword, X509KeyStorageFlags.Exportable);
            // The first certificate that has a private key becomes the leaf, whatever its position
            // in the file.
            X509Certificate2 withKey = imported.Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey);
            if (withKey == null)
            {
                throw new InvalidOperationException("The PFX file contains no certificate with a private key.");
            }
            bundle = new X509Certificate2Collection();
            bundle.Add(withKey);
            // Every other certificate is kept as the chain; one with the leaf's thumbprint is
            // skipped.
            foreach (X509Certificate2 cert in imported)
            {
                if (cert.Thumbprint != withKey.Thumbprint)
                {
                    bundle.Add(cert);
                }
            }
        }

        X509Certificate2 leaf = bundle[0];
        // NotBefore and NotAfter are local times, so the check uses local time as well; a
        // certificate outside its window throws before anything else is looked at.
        DateTime now = DateTime.Now;
        if (leaf.NotBefore > now || leaf.NotAfter <= now)
        {
            throw new InvalidOperationException("This certificate is expired or not valid yet (valid " +
                leaf.NotBefore.ToString("yyyy-MM-dd") + " to " + leaf.NotAfter.ToString("yyyy-MM-dd") + ").");
        }
        // Subject equal to Issuer is taken as self-signed and refused here; self-signed
        // certificates come only from CreateOwn.
        if (leaf.Subject == leaf.Issuer)
        {
            throw new InvalidOperationException("This is a self-signed certificate. Use the certificate issued to your company by a certificate authority.");
        }
        return bundle;
    }

    public static string CheckChain(X509Certificate2Collection bundle)
    {
        // Returns null when the chain builds, a note string when the only failures concern
        // unreachable revocation data, and throws for any other failure, so a caller can show a
        // non-null result as an advisory.
        using (X509Chain chain = new X509Chain())
        {
            // Revocation is checked online for every element but the root with at most 15 seconds
            // per download, and the chain must permit server authentication.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(15);
            chain.ChainPolicy.ApplicationPolicy.Add(new Oid(ServerAuth));
            // Certificates after index 0 are offered as extra intermediates, so a full-chain file
            // validates even when its CA certificates are not installed.
            for (int i = 1; i < bundle.Count; i++)
            {
                chain.ChainPolicy.ExtraStore.Add(bundle[i]);
            }
            if (chain.Build(bundle[0]))
            {
                return null;
            }

            // Flags from the whole chain and from each element are gathered together so no
            // reported failure is missed.
            List<X509ChainStatusFlags> flags = chain.ChainStatus.Select(x => x.Status).ToList();
            foreach (X509ChainElement element in chain.ChainElements)
            {
                foreach (X509ChainStatus status in element.ChainElementStatus)
                {
                    flags.Add(status.Status);
                }
            }
            // True only when every flag consists of the two revocation-unknown bits, e.g.
            // RevocationStatusUnknown plus OfflineRevocation on a machine without internet access;
            // a single UntrustedRoot makes it false, and Count > 0 keeps an empty list out of this
            // case.
            bool revocationUnavailable = flags.Count > 0 && flags.All(s =>
                (s & ~(X509ChainStatusFlags.RevocationStatusUnknown |
                       X509ChainStatusFlags.OfflineRevocation)) == 0);
            if (revocationUnavailable)
            {
                return "Note: the certificate's revocation list could not be checked (no internet access). The certificate and its chain are valid.";
            }

            // All flags OR-ed together so the checks below choose one message in the order trust,
            // usage, revocation; e.g. UntrustedRoot together with Revoked reports the trust error.
            X509ChainStatusFlags combined = flags.Aggregate(X509ChainStatusFlags.NoError, (a, s) => a | s);
            if ((combined & (X509ChainStatusFlags.UntrustedRoot | X509ChainStatusFlags.PartialChain)) != 0)
            {
                throw new InvalidOperationException("Windows does not trust the authority that issued this certificate. " +
                    "Use a file that includes the CA certificates (the full chain), or install your company's root CA on this computer first. Nothing was changed.");
            }
            if ((combined & X509ChainStatusFlags.NotValidForUsage) != 0)
            {
                throw new InvalidOperationException("This certificate is not made for servers (Server Authentication). Nothing was changed.");
            }
            if ((combined & X509ChainStatusFlags.Revoked) != 0)
            {
                throw new InvalidOperationException("This certificate has been revoked by its authority. Nothing was changed.");
            }
            // Any remaining failure lists the distinct chain-level statuses by name.
            throw new InvalidOperationException("The certificate could not be validated: " +
                string.Join(", ", chain.ChainStatus.Select(x => x.Status.ToString()).Distinct()) + ". Nothing was changed.");
        }
    }

    public static List<string> Names(X509Certificate2 c)
    {
        List<string> result = new List<string>();
        foreach (X509Extension extension in c.Extensions)
        {
            if (extension.Oid.Value != "2.5.29.17")
            {
                continue;
            }
            foreach (string entry in extension.Format(true).Split(new char[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Entries without an '=' are skipped.
                int separator = entry.IndexOf('=');
                if (separator < 0)
                {
                    continue;
                }
                string value = entry.Substring(separator + 1).Trim();
                // Only values made of word characters, '*', '.', ':' and '-' are kept, so
                // wildcards and IPv4 or IPv6 text pass while values with spaces or slashes are
                // dropped; a repeated value is kept once.
                if (Regex.IsMatch(value, @"^[\w*.:-]+$") && !result.Contains(value))
                {
                    result.Add(value);
                }
            }
        }
        if (result.Count == 0)
        {
            // Used only when no extension entry survived the filter above.
            string dns = c.GetNameInfo(X509NameType.DnsName, false);
            if (!string.IsNullOrEmpty(dns))
            {
                result.Add(dns);
            }
        }
        return result;
    }

    /// <summary>
    /// Installs the bundle into the machine stores, verifies the stored key, binds the leaf and
    /// removes older self-created certificates; the returned sentence is the user-facing message.
    /// </summary>
    public static string Use(X509Certificate2Collection bundle, Action<string> log)
    {
        string thumbprint = bundle[0].Thumbprint;
        // A random 32-byte password, Base64-encoded, protects the in-memory PFX that only carries
        // the keys into the machine key set.
        byte[] passwordBytes = new byte[32];
        byte[] exported = null;
        try
        {
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(passwordBytes);
            }
            string password = Convert.ToBase64String(passwordBytes);
            exported = bundle.Export(X509ContentType.Pfx, password);
            X509Certificate2Collection imported = new X509Certificate2Collection();
            // MachineKeySet with PersistKeySet makes the imported key a persisted machine key that
            // the listener can later use.
            imported.Import(exported, password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
            using (X509Store personal = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            using (X509Store authorities = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine))
            {
                personal.Open(OpenFlags.ReadWrite);
                authorities.Open(OpenFlags.ReadWrite);
                try
                {
                    foreach (X509Certificate2 cert in imported)
                    {
                        // The leaf goes to the personal store and intermediates to the
                        // intermediate CA store; self-signed certificates in the bundle other than
                        // the leaf are not stored anywhere.
                        if (cert.Thumbprint == thumbprint)
                        {
                            personal.Add(cert);
                        }
                        else if (cert.Subject != cert.Issuer)
                        {
                            authorities.Add(cert);
                        }
                    }
                }
                finally
                {
                    personal.Close();
                    authorities.Close();
                }
            }
        }
        finally
        {
            // The password bytes and the PFX bytes are zeroed whether or not the import succeeded.
            Array.Clear(passwordBytes, 0, passwordBytes.Length);
            if (exported != null)
            {
                Array.Clear(exported, 0, exported.Length);
            }
        }

        // Read back from the store to confirm the certificate was persisted with its key before
        // anything is bound.
        X509Certificate2 installed = Find(StoreName.My, thumbprint);
        if (installed == null || !installed.HasPrivateKey)
        {
            throw new InvalidOperationException("The certificate was not stored with its private key.");
        }
        log("Certificate stored for this computer: " +
            installed.GetNameInfo(X509NameType.SimpleName, false) + ", expires " + installed.NotAfter.ToString("yyyy-MM-dd") + ".");
        // Binding comes before cleanup, so RemoveOldOwnCertificates sees this thumbprint as
        // current and removes every self-created certificate.
        Bind(installed);
        RemoveOldOwnCertificates(null);
        return "Remote Desktop now uses this certificate. New connections use it right away; open sessions are not affected.";
    }

    /// <summary>
    /// Returns the lowercase fully qualified name first when the machine has a domain, then the
    /// uppercase machine name; host ot96 in company.com gives "ot96.company.com", "OT96". A failure
    /// reading network properties leaves only the machine name.
    /// </summary>
    public static List<string> SuggestedNames()
    {
        List<string> names = new List<string>();
        try
        {
            System.Net.NetworkInformation.IPGlobalProperties properties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
            if (!string.IsNullOrEmpty(properties.DomainName))
            {
                names.Add((properties.HostName + "." + properties.DomainName).ToLowerInvariant());
            }
        }
        catch (Exception) { }
        names.Add(Environment.MachineName.ToUpperInvariant());
        return names;
    }

    /// <summary>
    /// Collects the distinct IPv4 addresses of interfaces that are up and not loopback, skipping
    /// 169.254.x.x addresses, in interface order.
    /// </summary>
    public static List<string> LocalIPv4()
    {
        List<string> addresses = new List<string>();
        foreach (System.Net.NetworkInformation.NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up ||
                nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
            {
                continue;
            }
            foreach (System.Net.NetworkInformation.UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                    !unicast.Address.ToString().StartsWith("169.254.") && !addresses.Contains(unicast.Address.ToString()))
                {
                    addresses.Add(unicast.Address.ToString());
                }
            }
        }
        return addresses;
    }

    /// <summary>
    /// Splits on commas, semicolons and whitespace, strips a trailing dot, and drops names that
    /// repeat an earlier one when case is ignored, keeping the first spelling.
    /// </summary>
    public static List<string> ParseNames(string text)
    {
        List<string> names = new List<string>();
        foreach (string part in (text ?? "").Split(new char[] { ',', ';', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string name = part.Trim().TrimEnd('.');
            System.Net.IPAddress ip;
            // IP addresses are refused because CreateOwn takes addresses separately from
            // LocalIPv4.
            if (System.Net.IPAddress.TryParse(name, out ip))
            {
                throw new InvalidOperationException("Enter names here, not IP addresses (" + name + "). This computer's IP addresses are added automatically.");
            }
            // Each label starts with a letter or digit and has at most 63 characters, and
            // wildcards are refused; "ot96.company.com" passes while "-ot96" or "ot_96" throws.
            if (name.StartsWith("*") || !Regex.IsMatch(name, @"^[A-Za-z0-9]([A-Za-z0-9-]{0,62})(\.[A-Za-z0-9]([A-Za-z0-9-]{0,62}))*$"))
            {
                throw new InvalidOperationException("\"" + name + "\" is not a valid computer name.");
            }
            if (!names.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)))
            {
                names.Add(name);
            }
        }
        // Empty or whitespace-only text throws, as do more than 20 distinct names.
        if (names.Count == 0)
        {
            throw new InvalidOperationException("Enter the name that connection files use for this computer, for example ot96.company.com.");
        }
        if (names.Count > 20)
        {
            throw new InvalidOperationException("Enter at most 20 names.");
        }
        return names;
    }

    // Makes a certificate for this computer's names with a private key the computer cannot export.
    // A fresh container name per attempt, so an unwanted leftover key is never picked up by accident.
    public static X509Certificate2 CreateOwn(IList<string> names, IList<string> addresses, Action<string> log)
    {
        string container = "RaldeDex-RDP-" + Guid.NewGuid().ToString("N");
        X509Certificate2 created;
        // MachineKey places the key in the machine key store, where GrantRemoteDesktopKeyAccess
        // later finds its file through the key's unique name under the Keys folder.
        CngKeyCreationParameters parameters = new CngKeyCreationParameters
        {
            KeyCreationOptions = CngKeyCreationOptions.MachineKey,
            ExportPolicy = CngExportPolicies.None,
            Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
            KeyUsage = CngKeyUsages.AllUsages
        };
        parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
        using (CngKey key = CngKey.Create(CngAlgorithm.Rsa, container, parameters))
        using (RSACng rsa = new RSACng(key))
        {
            // The first name becomes the common name, so names must not be empty; every name and
            // address goes into the alternative names below, and each address must parse as IP
            // text.
            CertificateRequest request = new CertificateRequest(
                "CN=" + names[0] + ", O=OT Cred Remote Desktop", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The certificate is marked as an end entity with signing and key-encipherment usages
            // and the server-authentication purpose.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(ServerAuth) }, false));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            SubjectAlternativeNameBuilder san = new SubjectAlternativeNameBuilder();
            foreach (string name in names)
            {
                san.AddDnsName(name);
            }
            foreach (string address in addresses)
            {
                san.AddIpAddress(System.Net.IPAddress.Parse(address));
            }
            request.CertificateExtensions.Add(san.Build(false));
            // Starting one day back keeps it valid for a client whose clock is up to a day behind.
            created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(CreateValidYears));
        }
        // The friendly name is set after the key handles are released; it is what later marks this
        // certificate as self-created.
        created.FriendlyName = OwnFriendlyName;
        using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
        {
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(created);
            }
            finally
            {
                store.Close();
            }
            // Read back from the store, as in Use, to confirm the key is linked before binding.
            X509Certificate2 installed = Find(StoreName.My, created.Thumbprint);
            if (installed == null || !installed.HasPrivateKey)
            {
                throw new InvalidOperationException("The new certificate was not stored with its private key.");
            }
            log("Certificate created for " + string.Join(", ", names.Concat(addresses)) + ", valid until " + installed.NotAfter.ToString("yyyy-MM-dd") + ".");
            Bind(installed);
            // Keeps both the new and the currently bound thumbprint, so every other self-created
            // certificate and its key are removed.
            RemoveOldOwnCertificates(installed.Thumbprint);
            return installed;
        }
    }

    /// <summary>
    /// Writes only the public certificate in DER form, looking in the personal store first and then
    /// in the store named "Remote Desktop".
    /// </summary>
    public static void ExportCurrent(string path)
    {
        string thumbprint = CurrentThumbprint();
        X509Certificate2 cert = string.IsNullOrEmpty(thumbprint) ? null : (Find(StoreName.My, thumbprint) ?? Find("Remote Desktop", thumbprint));
        if (cert == null)
        {
            throw new InvalidOperationException("Remote Desktop's current certificate was not found.");
        }
        File.WriteAllBytes(path, cert.Export(X509ContentType.Cert));
    }

    /// <summary>
    /// True only when the bound certificate sits in the personal store and carries the self-created
    /// friendly name.
    /// </summary>
    public static bool CurrentIsOwn()
    {
        string thumbprint = CurrentThumbprint();
        X509Certificate2 cert = string.IsNullOrEmpty(thumbprint) ? null : Find(StoreName.My, thumbprint);
        return cert != null && cert.FriendlyName == OwnFriendlyName;
    }

    /// <summary>
    /// Deletes self-created certificates other than keepThumbprint and the bound one, together with
    /// their CNG keys; a copied list is iterated because the store changes inside the loop.
    /// </summary>
    static void RemoveOldOwnCertificates(string keepThumbprint)
    {
        string current = CurrentThumbprint();
        using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
        {
            store.Open(OpenFlags.ReadWrite);
            try
            {
                foreach (X509Certificate2 old in store.Certificates.Cast<X509Certificate2>().ToList())
                {
                    if (old.FriendlyName != OwnFriendlyName || string.Equals(old.Thumbprint, keepThumbprint, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(old.Thumbprint, current, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    try
                    {
                        // The key handle is taken before the certificate is removed, and only CNG
                        // RSA keys are deleted; a cryptographic failure on one certificate skips
                        // it and the loop continues.
                        RSACng rsa = old.GetRSAPrivateKey() as RSACng;
                        store.Remove(old);
                        if (rsa != null)
                        {
                            rsa.Key.Delete();
                        }
                    }
                    catch (CryptographicException) { }
                }
            }
            finally
            {
                store.Close();
            }
        }
    }

    /// <summary>
    /// Key access is granted first so the listener can read the key, the old thumbprint is saved
    /// before it is overwritten, and the value is read back afterwards to confirm it took.
    /// </summary>
    static void Bind(X509Certificate2 installed)
    {
        string thumbprint = installed.Thumbprint;
        GrantRemoteDesktopKeyAccess(installed);
        string previous = CurrentThumbprint();
        // Written only when no backup exists, so repeated binds keep the thumbprint from before
        // the first bind, which Restore returns to; a null current thumbprint is saved as an empty
        // string.
        if (!File.Exists(BackupPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(BackupPath));
            File.WriteAllText(BackupPath, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "previousThumbprint", previous ?? "" },
                { "saved", DateTime.UtcNow.ToString("o") }
            }));
        }
        SetListener(thumbprint);
        if (!string.Equals(CurrentThumbprint(), thumbprint, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Remote Desktop did not accept the certificate (read-back failed).");
        }
    }

    /// <summary>
    /// Rebinds the saved thumbprint when that certificate is still in the personal or "Remote
    /// Desktop" store; otherwise it clears the explicit assignment. The backup is deleted either
    /// way, so the next Bind saves afresh.
    /// </summary>
    public static string Restore()
    {
        string previous = null;
        if (File.Exists(BackupPath))
        {
            Dictionary<string, object> backup = new System.Web.Script.Serialization.JavaScriptSerializer()
                .DeserializeObject(File.ReadAllText(BackupPath)) as Dictionary<string, object>;
            object value;
            if (backup != null && backup.TryGetValue("previousThumbprint", out value) && value != null)
            {
                previous = value.ToString();
            }
        }
        if (!string.IsNullOrEmpty(previous) && (Find(StoreName.My, previous) != null || Find("Remote Desktop", previous) != null))
        {
            SetListener(previous);
        }
        else
        {
            // Nothing to go back to: remove the explicit assignment so Windows serves its own certificate again.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp", true))
            {
                if (key != null)
                {
                    key.DeleteValue("SSLCertificateSHA1Hash", false);
                }
            }
        }
        if (File.Exists(BackupPath))
        {
            File.Delete(BackupPath);
        }
        return "Remote Desktop uses Windows' own certificate again. Connections by name will show a certificate warning or be refused.";
    }

    /// <summary>
    /// Builds a one-line status from the bound certificate: Windows' own when none is found or it
    /// is self-signed without the self-created marks, otherwise self-created or company, with
    /// warnings based on days left.
    /// </summary>
    public static string Status()
    {
        string thumbprint = CurrentThumbprint();
        X509Certificate2 c = !string.IsNullOrEmpty(thumbprint) ? (Find(StoreName.My, thumbprint) ?? Find("Remote Desktop", thumbprint)) : null;
        // Self-created only when it has the friendly name and is found in the personal store, not
        // merely in the "Remote Desktop" store.
        bool own = c != null && c.FriendlyName == OwnFriendlyName && Find(StoreName.My, thumbprint) != null;
        if (c == null || (c.Subject == c.Issuer && !own))
        {
            return "Now: Windows' own certificate (name " + Environment.MachineName + "). Connections by name show a certificate error.";
        }
        // Whole days left, rounded down: 20.9 days gives 20, and half a day past expiry gives -1.
        int days = (int)Math.Floor((c.NotAfter - DateTime.Now).TotalDays);
        // Self-created certificates warn at 60 days or fewer; company certificates warn at 21 days
        // or fewer and report expiry below zero.
        if (own)
        {
            return "Now: certificate made by OT Cred for " + string.Join(", ", Names(c)) + ", valid until " +
                c.NotAfter.ToString("yyyy-MM-dd") + (days <= 60 ? " (create a new one soon)" : "") + ". Client PCs must trust its .cer file once (Save certificate for clients…).";
        }
        string status = "Now: company certificate for " + string.Join(", ", Names(c)) + ", expires " + c.NotAfter.ToString("yyyy-MM-dd") + ".";
        if (days < 0)
        {
            status += " EXPIRED: choose the renewed certificate file.";
        }
        else if (days <= 21)
        {
            status += " Expires in " + days + " days: choose the renewed certificate file soon.";
        }
        return status;
    }

    // Remote Desktop reads its own private key as NETWORK SERVICE.
    static void GrantRemoteDesktopKeyAccess(X509Certificate2 c)
    {
        // The key file is located under the machine Crypto folder by the key's unique name: CNG
        // RSA and ECDsa keys under Keys, CSP RSA keys under RSA\MachineKeys; any other key, or a
        // file not on disk, throws before anything is bound.
        string keyFile = null;
        string machineKeys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Crypto");
        RSA rsa = c.GetRSAPrivateKey();
        if (rsa is RSACng)
        {
            keyFile = Path.Combine(machineKeys, "Keys", ((RSACng)rsa).Key.UniqueName);
        }
        else if (rsa is RSACryptoServiceProvider)
        {
            keyFile = Path.Combine(machineKeys, @"RSA\MachineKeys", ((RSACryptoServiceProvider)rsa).CspKeyContainerInfo.UniqueKeyContainerName);
        }
        else
        {
            ECDsaCng ecdsa = c.GetECDsaPrivateKey() as ECDsaCng;
            if (ecdsa != null)
            {
                keyFile = Path.Combine(machineKeys, "Keys", ecdsa.Key.UniqueName);
            }
        }
        if (keyFile == null || !File.Exists(keyFile))
        {
            throw new InvalidOperationException("The private key file of the certificate was not found, so Remote Desktop could not be given access to it. Nothing was bound.");
        }
        // A read-allow rule for the NETWORK SERVICE identity is added to the existing rules rather
        // than replacing them.
        FileSecurity security = File.GetAccessControl(keyFile);
        security.AddAccessRule(new FileSystemAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.NetworkServiceSid, null),
            FileSystemRights.Read, AccessControlType.Allow));
        File.SetAccessControl(keyFile, security);
    }

    /// <summary>
    /// Queries the RDP-Tcp general setting through WMI and returns the first match, throwing when
    /// there is none; every thumbprint read and write goes through here.
    /// </summary>
    static ManagementObject Listener()
    {
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2\TerminalServices", "SELECT * FROM Win32_TSGeneralSetting WHERE TerminalName='RDP-Tcp'"))
        using (ManagementObjectCollection found = searcher.Get())
        {
            foreach (ManagementObject listener in found)
            {
                return listener;
            }
        }
        throw new InvalidOperationException("The Remote Desktop listener (RDP-Tcp) was not found. Is Remote Desktop turned on?");
    }

    static string CurrentThumbprint()
    {
        // Null when the listener has no thumbprint set.
        object value = Listener()["SSLCertificateSHA1Hash"];
        return value == null ? null : value.ToString();
    }

    static void SetListener(string thumbprint)
    {
        ManagementObject listener = Listener();
        // Put writes the change back to WMI; Bind then reads it again to confirm.
        listener["SSLCertificateSHA1Hash"] = thumbprint;
        listener.Put();
    }

    static X509Certificate2 Find(StoreName name, string thumbprint)
    {
        return Find(name.ToString(), thumbprint);
    }

    /// <summary>
    /// Opens the local machine store without creating it; a missing store or a cryptographic
    /// failure gives null, as does no match, and matches are not limited to currently valid
    /// certificates.
    /// </summary>
    static X509Certificate2 Find(string store, string thumbprint)
    {
        X509Store machineStore = new X509Store(store, StoreLocation.LocalMachine);
        try
        {
            machineStore.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection matches = machineStore.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
            return matches.Count > 0 ? matches[0] : null;
        }
        catch (CryptographicException)
        {
            return null;
        }
        finally
        {
            machineStore.Close();
        }
    }

    // The RD Gateway names new certificates carry, kept with OT Cred's settings.
    public static List<string> GatewayNames()
    {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingsKey))
        {
            // A missing key or a value that is not a string array gives an empty list.
            string[] names = key == null ? null : key.GetValue("RdpGatewayNames") as string[];
            return names == null ? new List<string>() : names.ToList();
        }
    }

    public static void SetGatewayNames(string text)
    {
        // ParseNames validates first, so invalid text throws before the registry is touched; the
        // key is created if absent.
        List<string> names = ParseNames(text);
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsKey))
        {
            key.SetValue("RdpGatewayNames", names.ToArray(), RegistryValueKind.MultiString);
        }
    }

    public static string Thumbprint()
    {
        // Reads the listener afresh on every call.
        return CurrentThumbprint();
    }

    // Loads and checks a company certificate file; returns the certificate with the key.
    public static X509Certificate2 Inspect(string file)
    {
        // No key path or PFX password is passed, so a PEM must contain its key and a PFX must open
        // without a password; CheckChain throws on failure, so only a validated bundle is
        // remembered.
        X509Certificate2Collection bundle = Load(file, null, null);
        CheckChain(bundle);
        inspected = bundle;
        return bundle[0];
    }

    // Client PCs check revocation online when the certificate names a CRL or an OCSP address.
    public static bool ClientSetupMayBeNeeded(X509Certificate2 cert)
    {
        foreach (X509Extension extension in cert.Extensions)
        {
            if (extension.Oid.Value == "2.5.29.31" ||
                (extension.Oid.Value == "1.3.6.1.5.5.7.1.1" && extension.Format(false).IndexOf("OCSP", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return true;
            }
        }
        return false;
    }

    // Uses the certificate (with the chain it came with) for Remote Desktop; no restart is needed.
    public static bool ApplyCertificate(X509Certificate2 cert)
    {
        // The inspected bundle is reused only when its leaf has the same thumbprint, so its chain
        // is installed too; otherwise only this certificate is installed, and Use throws if it
        // does not end up stored with its key.
        X509Certificate2Collection bundle = inspected != null && inspected[0].Thumbprint == cert.Thumbprint ? inspected : new X509Certificate2Collection(cert);
        Use(bundle, delegate(string line) { });
        return false;
    }

    public static bool UseWindowsGenerated()
    {
        Restore();
        return false;
    }

    /// <summary>
    /// True between Begin and End.
    /// </summary>
    public static bool Locked
    {
        get { return creating != null; }
    }

    public static System.Threading.CancellationTokenSource Begin()
    {
        creating = new System.Threading.CancellationTokenSource();
        return creating;
    }

    /// <summary>
    /// Disposes the source and clears the flag; a second call does nothing.
    /// </summary>
    public static void End()
    {
        if (creating != null)
        {
            creating.Dispose();
            creating = null;
        }
    }

    // Creates OT Cred's own certificate for this computer's names, the gateway names and its IPv4
    // addresses, and binds it.
    public static bool CreateOwnAndApply(IList<string> names, DateTime notAfter, Action<long, long> progress)
    {
        // Null names fall back to SuggestedNames, and each stored gateway name not already present
        // is inserted at the front; gateways gw1, gw2 with names a give gw2, gw1, a, so gw2
        // becomes the common name.
        List<string> all = (names ?? SuggestedNames()).ToList();
        foreach (string gateway in GatewayNames())
        {
            if (!all.Any(x => string.Equals(x, gateway, StringComparison.OrdinalIgnoreCase)))
            {
                all.Insert(0, gateway);
            }
        }
        // The machine's IPv4 addresses go into the certificate as IP entries next to the names.
        CreateOwn(all, LocalIPv4(), delegate(string line) { });
        return false;
    }

    // Whether the certificate is valid for the host name; "*.example.com" stands for one label.
    public static bool MatchesHostname(this X509Certificate2 cert, string name)
    {
        // The host is trimmed and loses a trailing dot; "*.example.com" matches "rdp.example.com"
        // but neither "example.com" nor "a.b.example.com", because only the part from the first
        // dot is compared.
        string host = (name ?? "").Trim().TrimEnd('.');
        foreach (string pattern in Names(cert))
        {
            if (string.Equals(pattern, host, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            int dot = host.IndexOf('.');
            if (pattern.StartsWith("*.") && dot > 0 &&
                string.Equals(pattern.Substring(1), host.Substring(dot), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    // .NET cannot import PEM key files, so PKCS#1 and SEC1 keys are wrapped as PKCS#8 first.
    static class Pem
    {
        /// <summary>
        /// Algorithm identifier prefixed to RSA keys when Build wraps them as PKCS#8.
        /// </summary>
        static readonly byte[] RsaAlgorithm = new byte[] { 0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 };

        /// <summary>
        /// Concatenates the arrays in order into one new array.
        /// </summary>
        static byte[] Join(params byte[][] parts)
        {
            byte[] result = new byte[parts.Sum(p => p.Length)];
            int offset = 0;
            foreach (byte[] part in parts)
            {
                Buffer.BlockCopy(part, 0, result, offset, part.Length);
                offset += part.Length;
            }
            return result;
        }

        /// <summary>
        /// Encodes tag, length and data in DER form: lengths under 128 take one byte, longer ones
        /// 0x80 plus the count of big-endian length bytes, then those bytes; 300 bytes of data give
        /// the length bytes 0x82 0x01 0x2C.
        /// </summary>
        static byte[] Der(byte tag, byte[] data)
        {
            List<byte> header = new List<byte>();
            int length = data.Length;
            if (length < 128)
            {
                header.Add((byte)length);
            }
            else
            {
                List<byte> octets = new List<byte>();
                for (; length > 0; length >>= 8)
                {
                    octets.Insert(0, (byte)length);
                }
                header.Add((byte)(0x80 | octets.Count));
                header.AddRange(octets);
            }
            return Join(new byte[] { tag }, header.ToArray(), data);
        }

        /// <summary>
        /// Wraps a raw key as PKCS#8: a sequence of version 0, the algorithm identifier and the key
        /// as an octet string.
        /// </summary>
        static byte[] Pkcs8(byte[] algorithm, byte[] key)
        {
            return Der(0x30, Join(new byte[] { 0x02, 0x01, 0x00 }, algorithm, Der(0x04, key)));
        }

        // Returns the certificate with its private key, followed by the rest of the chain.
        public static X509Certificate2Collection Build(string certificatePem, string privateKeyPem)
        {
            // Encrypted keys, in PKCS#8 or legacy PEM form, are refused before any parsing.
            if (privateKeyPem.Contains("ENCRYPTED PRIVATE KEY") || privateKeyPem.Contains("Proc-Type: 4,ENCRYPTED"))
            {
                throw new InvalidOperationException("The private key is password-protected. Ask for the certificate as a PFX file and choose that instead.");
            }
            // One to 16 certificate blocks are accepted; the key must appear exactly once, and its
            // END label must match its BEGIN label.
            MatchCollection certMatches = Regex.Matches(certificatePem, "-----BEGIN CERTIFICATE-----([A-Za-z0-9+/=\\s]+)-----END CERTIFICATE-----");
            if (certMatches.Count == 0 || certMatches.Count > 16)
            {
                throw new InvalidOperationException("The file must contain the certificate followed by its CA certificates.");
            }
            MatchCollection keyMatches = Regex.Matches(privateKeyPem, "-----BEGIN (PRIVATE KEY|RSA PRIVATE KEY|EC PRIVATE KEY)-----([A-Za-z0-9+/=\\s]+)-----END \\1-----");
            if (keyMatches.Count != 1)
            {
                throw new InvalidOperationException("The file must contain exactly one private key.");
            }

            List<X509Certificate2> candidates = new List<X509Certificate2>();
            X509Certificate2 leaf = null;
            // The key bytes are decoded once and zeroed in the finally block whatever happens.
            byte[] der = Convert.FromBase64String(keyMatches[0].Groups[2].Value);
            try
            {
                foreach (Match match in certMatches)
                {
                    candidates.Add(new X509Certificate2(Convert.FromBase64String(match.Groups[1].Value)));
                }
                string kind = keyMatches[0].Groups[1].Value;
                string reason = "unsupported key type";
                // Each certificate is tried in file order until the key fits one; the first that
                // works becomes the leaf, so the leaf need not come first in the file.
                foreach (X509Certificate2 option in candidates)
                {
                    byte[] pkcs8 = null;
                    try
                    {
                        if (kind == "RSA PRIVATE KEY")
                        {
                            pkcs8 = Pkcs8(RsaAlgorithm, der);
                        }
                        else if (kind == "EC PRIVATE KEY")
                        {
                            // EC keys are tried only with certificates whose public key has this
                            // algorithm OID, and the curve parameters are taken from that
                            // certificate.
                            if (option.PublicKey.Oid.Value != "1.2.840.10045.2.1")
                            {
                                continue;
                            }
                            pkcs8 = Pkcs8(Der(0x30, Join(new byte[] { 0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01 }, option.PublicKey.EncodedParameters.RawData)), der);
                        }
                        else
                        {
                            // Copied so that zeroing pkcs8 after one attempt leaves der intact for
                            // the next certificate.
                            pkcs8 = (byte[])der.Clone();
                        }
                        using (CngKey key = CngKey.Import(pkcs8, CngKeyBlobFormat.Pkcs8PrivateBlob))
                        {
                            // The export policy property is set on the imported key before it is
                            // attached to the certificate; the value is passed as a 4-byte
                            // integer.
                            key.SetProperty(new CngProperty("Export Policy", BitConverter.GetBytes(3), CngPropertyOptions.None));
                            if (key.AlgorithmGroup == CngAlgorithmGroup.Rsa)
                            {
                                using (RSACng rsa = new RSACng(key))
                                {
                                    leaf = option.CopyWithPrivateKey(rsa);
                                }
                            }
                            else if (key.AlgorithmGroup == CngAlgorithmGroup.ECDsa)
                            {
                                using (ECDsaCng ecdsa = new ECDsaCng(key))
                                {
                                    leaf = option.CopyWithPrivateKey(ecdsa);
                                }
                            }
                        }
                        if (leaf != null)
                        {
                            break;
                        }
                    }
                    catch (CryptographicException ex)
                    {
                        reason = ex.Message;
                    }
                    catch (ArgumentException ex)
                    {
                        reason = ex.Message;
                    }
                    finally
                    {
                        if (pkcs8 != null)
                        {
                            Array.Clear(pkcs8, 0, pkcs8.Length);
                        }
                    }
                }
                if (leaf == null)
                {
                    throw new InvalidOperationException("The private key does not belong to any certificate in the file (" + reason + ").");
                }
                // Leaf first, then the other certificates as fresh copies, because the candidates
                // themselves are disposed in the finally block.
                X509Certificate2Collection result = new X509Certificate2Collection();
                result.Add(leaf);
                foreach (X509Certificate2 candidate in candidates)
                {
                    if (candidate.Thumbprint != leaf.Thumbprint)
                    {
                        result.Add(new X509Certificate2(candidate.RawData));
                    }
                }
                // Cleared so the finally block does not dispose the leaf being returned; on any
                // failure a half-made leaf is disposed there.
                leaf = null;
                return result;
            }
            finally
            {
                Array.Clear(der, 0, der.Length);
                if (leaf != null)
                {
                    leaf.Dispose();
                }
                foreach (X509Certificate2 candidate in candidates)
                {
                    candidate.Dispose();
                }
            }
        }
    }
}
