namespace Courier.Licensing;

/// <summary>
/// What a licence key carries. Issued is null only for a stored key that can no longer be read,
/// which is still reported so the user can remove it.
/// </summary>
public sealed record LicenseInfo(string LicensedTo, string Email, DateOnly? Issued);
