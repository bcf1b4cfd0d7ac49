/*
 * Turns one device summary into fixed display text and a revoke flag that the owning list can
 * switch off while an action runs. Only CanRevoke ever raises a change notification.
 */
using System.ComponentModel;
using System.Globalization;
using RenleBex.WinAdapters;

namespace RenleBex.App.ViewModels;

/// <summary>A display model for one device owned by the authenticated user.</summary>
public sealed class DeviceRowViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Set once at construction and true only when the device had no revocation time, so turning
    /// actions back on never makes a revoked row revocable.
    /// </summary>
    private readonly bool canEverRevoke;
    private bool actionsEnabled = true;

    public DeviceRowViewModel(DeviceSummary device, bool isThisDevice)
    {
        Id = device.Id;
        Name = device.Name;
        Platform = device.Platform;
        IsRevoked = device.RevokedAt is not null;
        canEverRevoke = device.RevokedAt is null;
        IsThisDevice = isThisDevice;
        // CreatedAt is parsed with the invariant culture and read as UTC when it has no offset. A
        // parseable timestamp becomes "Enrolled " plus its year-month-day, and unparseable or null
        // text gives the fallback.
        var enrolled = DateTimeOffset.TryParse(
            device.CreatedAt,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal,
            out var createdAt)
            ? $"Enrolled {createdAt:yyyy-MM-dd}"
            : "Enrollment date unavailable";
        // A revocation time wins over provisioning state. Any state other than "completed" or
        // "failed", including null, shows as Pending.
        var status = device.RevokedAt is not null
            ? "Revoked"
            : device.ProvisioningState switch
            {
                "completed" => "Active",
                "failed" => "Provisioning failed",
                _ => "Pending",
            };
        // The current device shows "This device" in place of its enrollment text, for example
        // "Active · This device".
        StatusAndSubtitle = $"{status} · {(isThisDevice ? "This device" : enrolled)}";
    }

    public long Id { get; }

    public string Name { get; }

    public string Platform { get; }

    public bool IsRevoked { get; }

    public bool CanRevoke => canEverRevoke && actionsEnabled;

    public bool IsThisDevice { get; }

    public string StatusAndSubtitle { get; }

    public string RevokeAutomationName => $"Revoke {Name}";

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void SetActionsEnabled(bool enabled)
    {
        // Skipping unchanged values avoids redundant notifications when the list toggles every row
        // at once.
        if (actionsEnabled == enabled) return;
        actionsEnabled = enabled;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanRevoke)));
    }
}
