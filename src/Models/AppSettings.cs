/*
 * Plain preferences object that WorkspaceStore stores as indented camel-case JSON in the app data
 * directory. When the settings file omits a property, the default set here is kept.
 */
namespace Courier.Models;

public class AppSettings
{
    /// <summary>Empty = use the default (%AppData%\SytaZo\Workspace).</summary>
    public string WorkspaceFolder { get; set; } = "";
    public int TimeoutSeconds { get; set; } = 0;
    public bool VerifySsl { get; set; } = true;
    public bool FollowRedirects { get; set; } = true;
    public bool UseCookies { get; set; } = true;
    public int MaxHistory { get; set; } = 300;
    public bool CheckForUpdates { get; set; } = true;
    public DateTime? LastUpdateCheck { get; set; }
    public string ActiveEnvironmentId { get; set; } = "";

    public double WindowWidth { get; set; } = 1400;
    public double WindowHeight { get; set; } = 860;
    public bool WindowMaximized { get; set; }

    /// <summary>
    /// A shallow copy is enough here, because every member is a value type, a nullable DateTime or
    /// an immutable string, so the copy shares no mutable state.
    /// </summary>
    public AppSettings Clone() => (AppSettings)MemberwiseClone();
}
