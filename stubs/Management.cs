// Stand-in for the Remote Desktop listener behind WMI (System.Management), which Mono does not
// implement: only the Win32_TSGeneralSetting object of the RDP-Tcp listener and its
// SSLCertificateSHA1Hash. The assigned thumbprint is the registry value Windows keeps it in; with
// none assigned, the listener serves its own self-signed certificate from the machine's
// "Remote Desktop" store, made on first use as the Remote Desktop service does.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

internal sealed class ManagementObjectSearcher : IDisposable
{
    private readonly string query;

    /// <summary>
    /// The scope is ignored in this stub; System.Management connects to the namespace it names.
    /// </summary>
    public ManagementObjectSearcher(string scope, string query)
    {
        this.query = query;
    }

    public ManagementObjectCollection Get()
    {
        ManagementObjectCollection found = new ManagementObjectCollection();
        // Any query naming Win32_TSGeneralSetting and 'RDP-Tcp' yields the one object; this stub
        // matches text and does not parse WQL as WMI does.
        if (query.IndexOf("Win32_TSGeneralSetting", StringComparison.OrdinalIgnoreCase) >= 0 && query.IndexOf("'RDP-Tcp'", StringComparison.OrdinalIgnoreCase) >= 0)
            found.Add(new ManagementObject());
        return found;
    }

    public void Dispose() { }
}

internal sealed class ManagementObjectCollection : List<ManagementObject>, IDisposable
{
    public void Dispose() { }
}

internal sealed class ManagementObject
{
    private const string Listener = @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp";
    private string thumbprint;

    public ManagementObject()
    {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Listener))
            thumbprint = key == null ? null : key.GetValue("SSLCertificateSHA1Hash") as string;
        if (string.IsNullOrEmpty(thumbprint)) thumbprint = OwnCertificate();
    }

    public object this[string property]
    {
        get { return property == "SSLCertificateSHA1Hash" ? thumbprint : null; }
        set { if (property == "SSLCertificateSHA1Hash") thumbprint = (string)value; }
    }

    public void Put()
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Listener))
            key.SetValue("SSLCertificateSHA1Hash", thumbprint);
    }

    private static string OwnCertificate()
    {
        using (X509Store store = new X509Store("Remote Desktop", StoreLocation.LocalMachine))
        {
            store.Open(OpenFlags.ReadWrite);
            foreach (X509Certificate2 existing in store.Certificates)
                if (existing.Subject == existing.Issuer) return existing.Thumbprint;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                Mono.Security.X509.X509CertificateBuilder builder = new Mono.Security.X509.X509CertificateBuilder(3);
                builder.SerialNumber = Guid.NewGuid().ToByteArray();
                builder.IssuerName = builder.SubjectName = "CN=" + Environment.MachineName;
                builder.NotBefore = DateTime.UtcNow.AddDays(-1);
                builder.NotAfter = DateTime.UtcNow.AddMonths(6);
                builder.SubjectPublicKey = rsa;
                builder.Hash = "SHA256";
                X509Certificate2 created = new X509Certificate2(builder.Sign(rsa));
                store.Add(created);
                return created.Thumbprint;
            }
        }
    }
}
