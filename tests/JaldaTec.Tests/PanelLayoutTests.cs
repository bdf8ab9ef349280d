/*
 * Unit tests for the panel's layout model and per-user preferences, run without a server or a
 * document. LayoutStore.BuildDefault and LayoutStore.Sync turn module tiles into tabs and groups,
 * PanelLayout holds hidden keys and panel titles, LayoutStore keeps a layout in a JSON file, and
 * PanelPrefs tracks recent, favourite and collapsed entries. Across them the tests require keys to
 * match regardless of case and blank names to be trimmed or ignored.
 */
using JaldaTec.Host.Rhino;
using Xunit;

namespace JaldaTec.Tests;

public class PanelLayoutTests
{
    /// <summary>
    /// A tile left without a tab or group gets empty strings, which BuildDefault files under its
    /// fallback tab and group.
    /// </summary>
    private static ModuleTileInfo Tile(string key, string tab = "", string group = "") => new() { Key = key, TabName = tab, GroupPath = group };

    private static string TempFile() => Path.Combine(Path.GetTempPath(), "jaldatec-" + Guid.NewGuid().ToString("N") + ".json");

    [Fact]
    public void DefaultLayoutIsByTabAndGroup()
    {
        // Trace: A and the padded B share the trimmed tab, with A in its named group and B in the
        // fallback group. C has no tab, so it goes to the fallback tab. "a" is dropped as a
        // case-insensitive duplicate of A, and the blank key is skipped, so three keys remain.
        var layout = LayoutStore.BuildDefault([Tile("A", "Tôn tấm", "Flange"), Tile("B", " Tôn tấm "), Tile("C"), Tile("a", "X"), Tile(" ")]);
        Assert.Equal(["Tôn tấm", "Công cụ"], layout.Tabs.Select(t => t.Name));
        Assert.Equal(["Flange", "Chung"], layout.Tabs[0].Groups.Select(g => g.Name));
        Assert.Equal(["C"], layout.Tabs[1].Groups.Single(g => g.Name == "Chung").Items);
        Assert.Equal(["A", "B", "C"], layout.AllModuleKeys);
    }

    [Fact]
    public void SyncAddsOnlyNewModulesAndKeepsTheUsersChoices()
    {
        var layout = LayoutStore.BuildDefault([Tile("A", "T"), Tile("B", "T"), Tile("H", "T")]);
        var items = layout.Tabs[0].Groups[0].Items;
        // items is the same list instance the layout holds, so the final assert can see whether
        // Sync kept this reversed order.
        items.Reverse();
        layout.Remove("h");
        layout.Hide("H");
        // Sync reports no change here: "a" only differs in case, B only moved tab, and H was
        // removed but is hidden, so its coming back is not treated as new.
        Assert.False(LayoutStore.Sync(layout, [Tile("a", "T"), Tile("B", "Other"), Tile("H", "T")]));
        Assert.True(LayoutStore.Sync(layout, [Tile("A", "T"), Tile("N", "T", "G"), Tile("H", "T")]));
        // After Sync, H is gone and the user's order B, A is intact, while the new key N got its
        // own group G.
        Assert.Equal(["B", "A"], items);
        Assert.Equal(["N"], layout.Tabs.Single().Groups.Single(g => g.Name == "G").Items);
        Assert.True(layout.IsHidden("h"));
    }

    [Fact]
    public void HiddenOnceAndBlankTitleIsTheDefault()
    {
        var layout = new PanelLayout();
        layout.Hide("Mod");
        layout.Hide("MOD");
        // The second Hide matches the first without regard to case, so only the first spelling is
        // stored.
        Assert.Equal(["Mod"], layout.Hidden);
        layout.PanelTabNames["Mod"] = " ";
        // A whitespace-only title counts as unset, so PanelTitle falls back to the default it is
        // given.
        Assert.Equal("Default", layout.PanelTitle("mod", "Default"));
    }

    [Fact]
    public void LayoutStoreRoundTrips()
    {
        var store = new LayoutStore(TempFile());
        // A file that does not exist loads as null rather than throwing.
        Assert.Null(store.Load());
        var layout = LayoutStore.BuildDefault([Tile("A", "T", "G")]);
        layout.Hide("X");
        layout.PanelTabNames["A"] = "Mine";
        layout.SetGroupedByCommand("A", true);
        store.Save(layout);
        var back = store.Load()!;
        // Group ids are saved, not regenerated, so they are equal after the round trip.
        Assert.Equal(layout.Tabs[0].Groups[0].Id, back.Tabs[0].Groups[0].Id);
        Assert.Equal(["A"], back.AllModuleKeys);
        Assert.True(back.IsHidden("x") && back.IsGroupedByCommand("a"));
        Assert.Equal("Mine", back.PanelTitle("a", "Default"));
        File.WriteAllText(store.Path, "{ not json");
        // A file that is not valid JSON also loads as null.
        Assert.Null(store.Load());
        store.Delete();
    }

    [Fact]
    public void TouchPutsTheLatestFirstAndKeepsTen()
    {
        var prefs = new PanelPrefs();
        // Touch returns whether the list changed. "b" matches B, which is already first, and the
        // blank key is rejected, so both give false. "a" moves A's entry to the front under the
        // new spelling, which leaves a, B.
        Assert.Equal([true, true, false, false, true], new[] { "A", "B", "b", " ", "a" }.Select(prefs.Touch).ToList());
        Assert.Equal(["a", "B"], prefs.Recent);
        // Twelve more keys overflow the cap of ten, and the newest, C11, ends up first.
        for (var i = 0; i < 12; i++) prefs.Touch("C" + i);
        Assert.Equal(10, prefs.Recent.Count);
        Assert.Equal("C11", prefs.Recent[0]);
    }

    [Fact]
    public void FavouritesToggleAndCollapsedIsSet()
    {
        var prefs = new PanelPrefs();
        prefs.ToggleFavorite("A");
        Assert.True(prefs.IsFavorite("a"));
        prefs.ToggleFavorite("a");
        Assert.False(prefs.IsFavorite("A"));
        prefs.ToggleFavorite("B");
        // Setting g1 twice keeps one entry, and setting g2 to false removes it again, so only g1
        // remains.
        foreach (var (key, on) in new[] { ("g1", true), ("g1", true), ("g2", true), ("g2", false) }) prefs.SetCollapsed(key, on);
        Assert.Equal(["g1"], prefs.Collapsed);
        Assert.Equal(["B"], prefs.Favorites);
    }
}
