/*
 * Works out the URL the tray browses and probes. A non-empty FileHub__UiUrl environment variable
 * wins, then FileHub:UiUrl from appsettings.json one directory above the app's base directory,
 * then the local default. The JSON allows comments and trailing commas, and its keys match in any
 * letter case. An unreadable file, malformed JSON or an unusable value falls back to the default
 * instead of throwing.
 */
using System;
using System.IO;
using System.Text.Json;
using FileHub.Ui;

namespace FileHub.Tray;

public static class TrayUiUrl
{
    public const string DefaultUiUrl = "http://127.0.0.1:17800";

    public static Uri Load()
    {
        return Resolve(ReadServiceAppSettings(), Environment.GetEnvironmentVariable("FileHub__UiUrl"));
    }

    public static Uri Resolve(string? appSettingsJson, string? environmentValue)
    {
        // Only an empty value counts as unset. A value of "  " is used, trims to nothing in
        // FromBindUrls, throws FormatException and so ends at the default.
        var raw = environmentValue is { Length: > 0 }
            ? environmentValue
            : FromAppSettings(appSettingsJson) ?? DefaultUiUrl;
        return ToClientUrl(raw);
    }

    public static Uri ToClientUrl(string bindUrl)
    {
        try
        {
            // UriFormatException derives from FormatException, so a bad scheme or host caught by
            // the Uri constructor also falls back to the default.
            return UiClientUrl.FromBindUrls(bindUrl);
        }
        catch (FormatException)
        {
            // A malformed configured value falls back to the local default rather than
            // crashing the tray: the tray must come up so the user can still reach the
            // repair surface.
            return new Uri(DefaultUiUrl + "/");
        }
    }

    private static string? FromAppSettings(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            // The setting must be a non-empty string, so a number or "" yields null and the
            // default applies.
            return Child(document.RootElement, "FileHub") is { } fileHub && Child(fileHub, "UiUrl") is { ValueKind: JsonValueKind.String } url && url.GetString() is { Length: > 0 } value
                ? value
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// When several properties differ only in letter case, the first one wins.
    /// </summary>
    private static JsonElement? Child(JsonElement element, string name)
    {
        if (element.ValueKind is not JsonValueKind.Object)
        {
            return null;
        }

        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value;
            }
        }

        return null;
    }

    private static string? ReadServiceAppSettings()
    {
        try
        {
            // FileNotFoundException and DirectoryNotFoundException are both IOException, so a
            // missing file yields null.
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "..", "appsettings.json"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
