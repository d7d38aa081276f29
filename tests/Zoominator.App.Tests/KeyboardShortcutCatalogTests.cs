/*
 * Checks, id by id, which catalog shortcuts are global, and that needing a modifier follows
 * exactly the same split. The first eleven ids are global; the remaining ids and an unknown id are
 * neither.
 */
using Zoominator.App.Models;

namespace Zoominator.App.Tests;

public sealed class KeyboardShortcutCatalogTests
{
    [Theory]
    [InlineData(KeyboardShortcutCatalog.Zoom, true)]
    [InlineData(KeyboardShortcutCatalog.ZoomItZoom, true)]
    [InlineData(KeyboardShortcutCatalog.LiveZoom, true)]
    [InlineData(KeyboardShortcutCatalog.ZoomItLiveZoom, true)]
    [InlineData(KeyboardShortcutCatalog.Draw, true)]
    [InlineData(KeyboardShortcutCatalog.ZoomItDraw, true)]
    [InlineData(KeyboardShortcutCatalog.LiveDraw, true)]
    [InlineData(KeyboardShortcutCatalog.ZoomItLiveDraw, true)]
    [InlineData(KeyboardShortcutCatalog.ZoomIn, true)]
    [InlineData(KeyboardShortcutCatalog.ZoomOut, true)]
    [InlineData(KeyboardShortcutCatalog.HideShapes, true)]
    [InlineData(KeyboardShortcutCatalog.Overview, false)]
    [InlineData(KeyboardShortcutCatalog.ExitOverlay, false)]
    [InlineData(KeyboardShortcutCatalog.RedPen, false)]
    [InlineData(KeyboardShortcutCatalog.Undo, false)]
    [InlineData("unknown-id", false)]
    public void OnlySystemWideShortcutsAreGlobalAndNeedAModifier(string id, bool global)
    {
        Assert.Equal(global, KeyboardShortcutCatalog.IsGlobalShortcut(id));
        Assert.Equal(global, KeyboardShortcutCatalog.RequiresModifier(id));
    }
}
