/*
 * Resolves version text and update URLs and turns release-notes HTML into a short plain-text list.
 * Each URL comes from an environment variable first, then from AssemblyMetadata on the executing
 * assembly, then from a built-in default. When no release-notes URL is configured, one is derived
 * from the update feed's host. BuildReleaseNotesSummary strips markup with regular expressions and
 * keeps at most three bullet lines.
 */
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Zoominator.App.Services;

public static class AppUpdateService
{
    public const string DefaultUpdateUrl = "https://updates.example/releases/zoominator/win";
    public const string DefaultReleaseNotesUrl = "https://updates.example/release-notes/zoominator";
    private const string UpdateUrlEnvironmentVariable = "ZOOMINATOR_UPDATE_URL";
    private const string UpdateUrlMetadataKey = "ZoominatorUpdateUrl";
    private const string ReleaseNotesUrlEnvironmentVariable = "ZOOMINATOR_RELEASE_NOTES_URL";
    private const string ReleaseNotesUrlMetadataKey = "ZoominatorReleaseNotesUrl";

    public static string DisplayVersion
    {
        get
        {
            var assembly = Assembly.GetExecutingAssembly();
            var informationalVersion = assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;

            if (!string.IsNullOrWhiteSpace(informationalVersion))
            {
                // Text after '+' is build metadata and is cut off.
                var buildMetadataSeparator = informationalVersion.IndexOf('+');
                if (buildMetadataSeparator >= 0)
                {
                    informationalVersion = informationalVersion[..buildMetadataSeparator];
                }
            }

            if (string.IsNullOrWhiteSpace(informationalVersion))
            {
                informationalVersion = assembly.GetName().Version?.ToString();
            }

            return string.IsNullOrWhiteSpace(informationalVersion)
                ? "Unknown"
                : informationalVersion;
        }
    }

    public static string GetUpdateUrl()
    {
        var environmentUrl = Environment.GetEnvironmentVariable(UpdateUrlEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(environmentUrl))
        {
            return environmentUrl;
        }

        // Falls back to DefaultUpdateUrl only when no metadata entry exists; an empty entry value
        // is returned as is.
        return Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == UpdateUrlMetadataKey)
            ?.Value
            ?? DefaultUpdateUrl;
    }

    public static string GetReleaseNotesUrl(string? updateUrl = null)
    {
        var configuredUrl = Environment.GetEnvironmentVariable(ReleaseNotesUrlEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(configuredUrl))
        {
            return configuredUrl;
        }

        configuredUrl = Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == ReleaseNotesUrlMetadataKey)
            ?.Value;

        if (!string.IsNullOrWhiteSpace(configuredUrl))
        {
            return configuredUrl;
        }

        // A null argument means the update URL is resolved here as well.
        updateUrl ??= GetUpdateUrl();
        if (Uri.TryCreate(updateUrl, UriKind.Absolute, out var updateUri))
        {
            // Keeps the scheme, host and port of the update URL, replaces its path with
            // /release-notes/zoominator, and drops the query and fragment.
            return new UriBuilder(updateUri)
            {
                Path = "/release-notes/zoominator",
                Query = string.Empty,
                Fragment = string.Empty,
            }.Uri.ToString().TrimEnd('/');
        }

        // Reached only when the update URL is not a valid absolute URI.
        return DefaultReleaseNotesUrl;
    }

    public static string BuildReleaseNotesSummary(string? releaseNotesHtml)
    {
        if (string.IsNullOrWhiteSpace(releaseNotesHtml))
        {
            return string.Empty;
        }

        var normalized = releaseNotesHtml
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal);

        // Closing list-item, paragraph and heading tags become line breaks so each item lands on
        // its own line; for example "<li>Faster zoom</li><li>Fix crash</li>" yields two lines.
        normalized = Regex.Replace(normalized, "</(li|p|h\\d)>", "\n", RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, "<br\\s*/?>", "\n", RegexOptions.IgnoreCase);
        // The lazy match removes each remaining tag on its own; Singleline lets it remove tags
        // that span lines.
        normalized = Regex.Replace(normalized, "<.*?>", string.Empty, RegexOptions.Singleline);

        // Decoding happens after the tags are stripped, so an encoded "&lt;b&gt;" stays as visible
        // text instead of being removed as a tag.
        var entries = WebUtility.HtmlDecode(normalized)
            .Split('\n')
            .Select(line => Regex.Replace(line.Trim(), "\\s+", " "))
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Where(line => !line.StartsWith("Zoominator ", StringComparison.OrdinalIgnoreCase))
            .Take(3)
            .Select(line => $"- {line}")
            .ToArray();

        // Blank lines and lines starting with "Zoominator " are dropped before the three-line
        // limit, so such a heading does not use up a slot.
        return string.Join(Environment.NewLine, entries);
    }
}
