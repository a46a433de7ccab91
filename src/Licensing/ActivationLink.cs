using System.IO;
using Microsoft.Win32;

namespace Courier.Licensing;

/// <summary>
/// sytazo://activate/&lt;key&gt; links, such as the one in a purchase email, start SytaZo (or reach
/// the running copy) with the licence key as an argument.
/// </summary>
public static class ActivationLink
{
    private const string Prefix = "sytazo://activate/";

    /// <summary>
    /// Browsers may add a trailing '/' or escape characters of the key; a key never ends with '/'
    /// (its signature part ends with "=="), so trimming it is safe.
    /// </summary>
    public static string? FindKey(string[] args)
    {
        foreach (string arg in args)
        {
            if (!arg.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) continue;
            string key = Uri.UnescapeDataString(arg[Prefix.Length..].TrimEnd('/')).Trim();
            if (key.Length > 0) return key;
        }
        return null;
    }

    /// <summary>
    /// Registered on every start so the link keeps pointing at this copy after it is moved or
    /// updated. Per-user keys need no elevation; a failure is ignored so startup never stops here.
    /// </summary>
    public static void RegisterForCurrentUser()
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } exe) return;
        try
        {
            using var scheme = Registry.CurrentUser.CreateSubKey(@"Software\Classes\sytazo");
            scheme.SetValue("", "URL:SytaZo licence activation");
            scheme.SetValue("URL Protocol", "");
            using var command = scheme.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
    }
}
