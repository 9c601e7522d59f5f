/*
 * Describes one app entry and adds two display helpers that JsonIgnore keeps out of the serialized
 * form.
 */
using System.Text.Json.Serialization;

namespace Prisalin.Core.Network.Models;

public sealed class AppVo
{
    public string? appDesc { get; set; }
    public string? appName { get; set; }
    public string? appUrl { get; set; }
    public long? id { get; set; }
    public int? type { get; set; }
    public string? images { get; set; }

    /// <summary>
    /// A blank or whitespace name falls back to the id: id 7 gives "App 7", and a null id gives
    /// "App ".
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(appName) ? $"App {id}" : appName!;

    /// <summary>
    /// Null when appUrl is not an absolute http(s) address.
    /// </summary>
    [JsonIgnore]
    public Uri? ResolvedURL =>
        Uri.TryCreate(appUrl?.Trim(), UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) ? u : null;
}
