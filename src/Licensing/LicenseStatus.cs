namespace Courier.Licensing;

public enum LicenseState
{
    Licensed,
    Trial,
    TrialExpired,
    /// <summary>A key is stored but does not verify; the trial rules still decide CanSend.</summary>
    InvalidKey,
}

/// <summary>
/// A snapshot taken when Status is read. Info is set whenever a key is stored, valid or not, so
/// the licence window can always offer to remove it.
/// </summary>
public sealed record LicenseStatus(LicenseState State, string Summary, string Detail, bool CanSend, LicenseInfo? Info);
