namespace Courier.Licensing;

/// <summary>
/// A refused licence key. Its message is shown to the user as it is, so it is always a plain
/// sentence.
/// </summary>
public sealed class LicenseException(string message) : Exception(message);
