using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Courier.Licensing;

/// <summary>
/// Decides whether requests may be sent: a verified licence key, otherwise a trial of
/// ProductInfo.TrialDays days from the first run.
/// <para>
/// A licence key is "&lt;data&gt;.&lt;signature&gt;": data is the standard base64 of UTF-8 JSON such as
/// {"name":"Ada Lovelace","email":"ada@example.com","issued":"2025-01-31"}, and signature is the
/// standard base64 of the ECDSA P-256 / SHA-256 signature (IEEE P1363, 64 bytes) of those JSON
/// bytes, checked against ProductInfo.LicensePublicKey.
/// </para>
/// </summary>
public sealed class LicenseManager(string dataDir)
{
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>The key exactly as it was accepted, so it can be verified again on every read.</summary>
    private readonly string _keyPath = Path.Combine(dataDir, "license.key");

    /// <summary>The local date of the first run, as yyyy-MM-dd on one line.</summary>
    private readonly string _firstRunPath = Path.Combine(dataDir, "firstrun.txt");

    /// <summary>
    /// Worked out afresh on every read, so a trial that ends while the app is open stops sending
    /// without a restart.
    /// </summary>
    public LicenseStatus Status
    {
        get
        {
            int left = TrialDaysLeft();
            string trialLeft = $"{left} {(left == 1 ? "day" : "days")} left";
            string? key = ReadKey();
            if (key is null)
            {
                return left > 0
                    ? new(LicenseState.Trial, "Trial: " + trialLeft, TrialDetail, true, null)
                    : new(LicenseState.TrialExpired, "Trial ended", ExpiredDetail, false, null);
            }

            try
            {
                var info = Verify(key);
                string email = info.Email.Length > 0 ? $" ({info.Email})" : "";
                return new(LicenseState.Licensed, "Licensed",
                    $"SytaZo is licensed to {info.LicensedTo}{email}. Thank you for your support!", true, info);
            }
            catch (LicenseException)
            {
                // A stored key that can't even be read still gets an Info, so it can be removed.
                var info = Parse(key)?.Info ?? new LicenseInfo("", "", null);
                string whose = info.LicensedTo.Length > 0 ? $" for {info.LicensedTo}" : "";
                return new(LicenseState.InvalidKey, "Licence key not valid",
                    $"The stored licence key{whose} is not valid for this version of SytaZo. "
                    + (left > 0 ? $"The trial has {trialLeft}." : ExpiredDetail),
                    left > 0, info);
            }
        }
    }

    private static string TrialDetail =>
        $"SytaZo is free to try for {ProductInfo.TrialDays} days from its first run. "
        + $"To keep sending requests after that, buy a licence at {ProductInfo.PurchaseUrl}.";

    private static string ExpiredDetail =>
        $"The {ProductInfo.TrialDays}-day trial of SytaZo has ended, so requests can no longer be sent. "
        + $"Buy a licence at {ProductInfo.PurchaseUrl} and activate your key to continue.";

    /// <summary>
    /// Verifies the key and stores it. A refused key throws LicenseException; a good key that
    /// can't be written surfaces the IOException or UnauthorizedAccessException.
    /// </summary>
    public LicenseInfo Activate(string key)
    {
        key = key.Trim();
        var info = Verify(key);
        Directory.CreateDirectory(dataDir);
        File.WriteAllText(_keyPath, key);
        return info;
    }

    /// <summary>Checks first, since File.Delete throws when the data folder itself is missing.</summary>
    public void Deactivate()
    {
        if (File.Exists(_keyPath)) File.Delete(_keyPath);
    }

    /// <summary>
    /// Null when no key is stored; a key file that can't be read counts as an unreadable key, so
    /// Status never throws and the file can still be removed.
    /// </summary>
    private string? ReadKey()
    {
        if (!File.Exists(_keyPath)) return null;
        try { return File.ReadAllText(_keyPath).Trim(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>
    /// Gives the days left in the trial, 0 once it has ended. The first-run file is written only when it is missing; one that can't be read or parsed
    /// counts as an ended trial rather than being rewritten, so damaging it never restarts the
    /// trial.
    /// </summary>
    private int TrialDaysLeft()
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        DateOnly firstRun;
        try
        {
            if (File.Exists(_firstRunPath))
            {
                if (!DateOnly.TryParseExact(File.ReadAllText(_firstRunPath).Trim(), DateFormat,
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out firstRun))
                    return 0;
            }
            else
            {
                Directory.CreateDirectory(dataDir);
                File.WriteAllText(_firstRunPath, today.ToString(DateFormat, CultureInfo.InvariantCulture));
                firstRun = today;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A trial whose start can't be recorded or read would start afresh on every run.
            return 0;
        }

        // A first-run date in the future (a clock set back) never shows more than the full trial.
        int left = firstRun.AddDays(ProductInfo.TrialDays).DayNumber - today.DayNumber;
        return Math.Clamp(left, 0, ProductInfo.TrialDays);
    }

    /// <summary>
    /// Checks the format first and the signature last, so a mistyped key gets the more useful
    /// message.
    /// </summary>
    private static LicenseInfo Verify(string key)
    {
        var parsed = Parse(key) ?? throw new LicenseException(
            "This is not a SytaZo licence key. Copy the whole key from your purchase email and try again.");

        using var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ProductInfo.LicensePublicKey), out _);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            throw new LicenseException(
                "This copy of SytaZo can't check licence keys because its built-in public key is damaged. Please reinstall SytaZo.");
        }

        bool valid;
        try { valid = ecdsa.VerifyData(parsed.Data, parsed.Signature, HashAlgorithmName.SHA256); }
        catch (CryptographicException) { valid = false; }
        if (!valid)
            throw new LicenseException("This licence key is not valid for SytaZo. Check that you copied it completely.");
        return parsed.Info;
    }

    /// <summary>Reads the layout without checking the signature; null when it doesn't parse.</summary>
    private static (LicenseInfo Info, byte[] Data, byte[] Signature)? Parse(string key)
    {
        var parts = key.Split('.');
        if (parts.Length != 2) return null;
        try
        {
            byte[] data = Convert.FromBase64String(parts[0]);
            byte[] signature = Convert.FromBase64String(parts[1]);
            using var json = JsonDocument.Parse(data);
            var root = json.RootElement;
            string name = root.GetProperty("name").GetString() ?? "";
            string email = root.TryGetProperty("email", out var e) ? e.GetString() ?? "" : "";
            var issued = DateOnly.ParseExact(root.GetProperty("issued").GetString() ?? "", DateFormat, CultureInfo.InvariantCulture);
            if (name.Trim().Length == 0) return null;
            return (new LicenseInfo(name.Trim(), email.Trim(), issued), data, signature);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }
}
