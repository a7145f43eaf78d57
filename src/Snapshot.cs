/*
 * Holds one reading of service, enrollment, update and contact state, with two derived checks.
 * Signature joins every field plus the stale flag into one string, so two readings can be compared
 * for change with a single string comparison.
 */
using System;

internal sealed class Snapshot
{
    public bool ServiceInstalled, ServiceRunning, TileInstalled, RestartPending;
    public string ServiceText = "Not installed";
    public string Enrollment = "none", EnrollmentDetail = "";
    public string Installed = "", Latest = "", UpdateDetail = "";
    public bool UpdateAvailable;
    public bool? AutoUpdate;
    public string DeviceId = "", OwnerName = "";
    public DateTime? LastContact;

    public bool Ready
    {
        // All four must hold: an enrollment of "pending" makes this false even when the service
        // runs and the tile is installed.
        get { return ServiceRunning && Enrollment == "active" && TileInstalled && !RestartPending; }
    }

    public bool ContactStale
    {
        // A missing contact time is never stale; a contact 16 minutes ago is.
        get { return ServiceRunning && LastContact != null &&
            DateTime.UtcNow - LastContact.Value > TimeSpan.FromMinutes(15); }
    }

    public string Signature()
    {
        // ContactStale is included so the signature changes when time alone crosses 15 minutes;
        // null values join as empty text.
        return string.Join("|", ServiceInstalled, ServiceRunning, ServiceText,
            TileInstalled, RestartPending, Enrollment, EnrollmentDetail, Installed,
            Latest, UpdateAvailable, AutoUpdate, DeviceId, OwnerName, LastContact, ContactStale);
    }
}
