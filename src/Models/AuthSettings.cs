/*
 * Observable authorization settings that a UI can bind to. Type holds one of five string
 * constants, and the other fields hold the values each kind of auth needs. Data for any other auth
 * type is kept as a raw JSON object. Changing Type also raises a change notice for IsSupported.
 * Clone gives an independent copy that also deep-clones the raw JSON.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Courier.Models;

/// <summary>
/// Authorization configuration. <c>Type</c> follows the Postman auth type names.
/// Auth data that isn't modelled here is carried in <see cref="Unsupported"/>.
/// </summary>
public partial class AuthSettings : ObservableObject
{
    public const string Inherit = "inherit";
    public const string None = "noauth";
    public const string Bearer = "bearer";
    public const string Basic = "basic";
    public const string ApiKey = "apikey";

    [ObservableProperty] private string _type = Inherit;
    [ObservableProperty] private string _token = "";
    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _apiKeyName = "";
    [ObservableProperty] private string _apiKeyValue = "";
    [ObservableProperty] private string _apiKeyLocation = "header";

    public static readonly Option[] AllTypes =
    {
        new(Inherit, Describe(Inherit)),
        new(None, Describe(None)),
        new(Bearer, Describe(Bearer)),
        new(Basic, Describe(Basic)),
        new(ApiKey, Describe(ApiKey)),
    };

    /// <summary>
    /// Skip(1) drops Inherit only because it is the first entry of AllTypes, so reordering that
    /// array changes this list.
    /// </summary>
    public static readonly Option[] TypesWithoutInherit = AllTypes.Skip(1).ToArray();

    /// <summary>Whether the type is one of the auth types this client edits.</summary>
    [JsonIgnore]
    public bool IsSupported => Type is Inherit or None or Bearer or Basic or ApiKey;

    public JsonObject? Unsupported { get; set; }

    /// <summary>
    /// IsSupported is computed from Type and has no field of its own, so the generated Type change
    /// hook must announce it for bindings to refresh.
    /// </summary>
    partial void OnTypeChanged(string value) => OnPropertyChanged(nameof(IsSupported));

    /// <summary>
    /// Unsupported is deep-cloned so that editing the copy's raw JSON never changes the source
    /// object.
    /// </summary>
    public AuthSettings Clone() => new()
    {
        Type = Type, Token = Token, Username = Username, Password = Password,
        ApiKeyName = ApiKeyName, ApiKeyValue = ApiKeyValue, ApiKeyLocation = ApiKeyLocation,
        Unsupported = Unsupported?.DeepClone() as JsonObject,
    };

    /// <summary>
    /// Unknown types fall through to the raw type string, so "oauth2" is shown as "oauth2".
    /// </summary>
    public static string Describe(string type) => type switch
    {
        Inherit => "Inherit auth from parent",
        None => "No Auth",
        Bearer => "Bearer Token",
        Basic => "Basic Auth",
        ApiKey => "API Key",
        _ => type,
    };
}

public record Option(string Value, string Label);
