using System;
using System.Linq;
using System.Reflection;

namespace Courier;

/// <summary>The brand: name, site and update feed in one place.</summary>
public static class ProductInfo
{
    public const string Name = "SytaZo";
    public const string Company = "ObroLor";
    public const string Website = "https://tools.obrolor.example/api-client/";
    public const string PurchaseUrl = Website + "buy";
    public const string LostKeyUrl = Website + "lost-key/";
    public const string SupportEmail = "";
    public const string UpdateFeedUrl = Website + "latest.json";

    public const int TrialDays = 30;

    /// <summary>SPKI base64 of the public key that verifies license files.</summary>
    public const string LicensePublicKey = "MFkwEwYMAvOTuf6YCKYNGoEMed3WRXaMGvMKhgsiQ0D7XnRRIoDIOChC8oyjivq5alF6vcsgQMESAC3jI3pP0ELOBNs8KrPgGS5nx58WpmLHiz68u/KY79q5Iq==";

    /// <summary>
    /// Without an assembly version this falls back to 1.0.0; VersionText shows three parts, such as
    /// "1.0.0".
    /// </summary>
    public static Version Version { get; } = typeof(ProductInfo).Assembly.GetName().Version ?? new Version(1, 0, 0);
    public static string VersionText => Version.ToString(3);

    /// <summary>Build date embedded at compile time; today's date when it is missing or unreadable.</summary>
    public static DateOnly BuildDate { get; } =
        typeof(ProductInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")?.Value is { } raw
        && DateOnly.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed : DateOnly.FromDateTime(DateTime.UtcNow);
}
