/*
 * Tests how AppUpdateService resolves its feed and release-notes addresses, and how it reduces
 * release-notes HTML to a short plain-text summary. The constructor and Dispose clear both
 * variables, so each test starts and ends with neither one set.
 */
using Zoominator.App.Services;

namespace Zoominator.App.Tests;

/// <summary>
/// These tests set the process's update environment variables, so they stay in one class and run
/// one after another.
/// </summary>
public sealed class AppUpdateServiceTests : IDisposable
{
    private const string UpdateUrlVariable = "ZOOMINATOR_UPDATE_URL";
    private const string ReleaseNotesUrlVariable = "ZOOMINATOR_RELEASE_NOTES_URL";

    public AppUpdateServiceTests()
    {
        Environment.SetEnvironmentVariable(UpdateUrlVariable, null);
        Environment.SetEnvironmentVariable(ReleaseNotesUrlVariable, null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(UpdateUrlVariable, null);
        Environment.SetEnvironmentVariable(ReleaseNotesUrlVariable, null);
    }

    [Fact]
    public void UpdateUrlComesFromTheEnvironmentFirstThenTheDefault()
    {
        Assert.Equal(AppUpdateService.DefaultUpdateUrl, AppUpdateService.GetUpdateUrl());

        Environment.SetEnvironmentVariable(UpdateUrlVariable, "http://127.0.0.1:9000/feed");
        Assert.Equal("http://127.0.0.1:9000/feed", AppUpdateService.GetUpdateUrl());
    }

    [Fact]
    public void ReleaseNotesUrlIsBuiltOnTheFeedsHostUnlessConfigured()
    {
        // Only the scheme, host and port of the feed are kept. The path, query and fragment are
        // dropped, and the fixed release-notes path is appended.
        Assert.Equal(
            "https://feed.example:8443/release-notes/zoominator",
            AppUpdateService.GetReleaseNotesUrl("https://feed.example:8443/releases/win?channel=beta#top"));
        // With no argument, the feed comes from GetUpdateUrl, as the assertion with the variable
        // set below confirms.
        Assert.Equal("https://updates.example/release-notes/zoominator", AppUpdateService.GetReleaseNotesUrl());
        // A feed that does not parse as a URL falls back to the default notes address.
        Assert.Equal(AppUpdateService.DefaultReleaseNotesUrl, AppUpdateService.GetReleaseNotesUrl("not a url"));

        Environment.SetEnvironmentVariable(UpdateUrlVariable, "http://localhost:5000/feed");
        Assert.Equal("http://localhost:5000/release-notes/zoominator", AppUpdateService.GetReleaseNotesUrl());

        Environment.SetEnvironmentVariable(ReleaseNotesUrlVariable, "https://notes.example/custom");
        // An explicit notes variable takes precedence even over a feed passed as the argument.
        Assert.Equal("https://notes.example/custom", AppUpdateService.GetReleaseNotesUrl("https://feed.example/releases"));
    }

    [Fact]
    public void ReleaseNotesSummaryKeepsThreeTextLinesWithoutTheTitle()
    {
        // The expected summary drops the heading, strips tags, decodes entities including &nbsp;,
        // collapses whitespace, prefixes each item with "- " and keeps only the first three items.
        const string html = "<h1>Zoominator 2.1</h1>\r\n<ul><li>Faster <b>live</b>   zoom</li><li>Shows &lt;b&gt; as text</li>" +
                            "<li>Crop&nbsp;ratios</li><li>Fourth entry</li></ul>";

        Assert.Equal(
            string.Join(Environment.NewLine, "- Faster live zoom", "- Shows <b> as text", "- Crop ratios"),
            AppUpdateService.BuildReleaseNotesSummary(html));
        // Blank and null input both give an empty string rather than throwing.
        Assert.Equal(string.Empty, AppUpdateService.BuildReleaseNotesSummary("  "));
        Assert.Equal(string.Empty, AppUpdateService.BuildReleaseNotesSummary(null));
    }
}
