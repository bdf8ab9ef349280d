/*
 * Checks command search, the command catalog, product packages and the material catalog against
 * fixed inputs, each test asserting one method's output for given arguments. The search tests use
 * the private five-command list below, and the other tests use the built-in catalogs. The class is
 * in the HostText collection, so it never runs alongside tests that change the process-wide UI
 * language.
 */
using JaldaTec.Fab;
using JaldaTec.Kernel.Ui;
using Xunit;

namespace JaldaTec.Tests;

[Collection("HostText")]
public class CatalogTests
{
    private const string SheetMetal = "JaldaTec.Tools.SheetMetal";
    /// <summary>
    /// The texts carry Vietnamese accents, so only folded matching can find them by plain-letter
    /// queries. The list is not in the order the expected results use, so those results show that
    /// Find orders its hits itself.
    /// </summary>
    private static readonly (string Name, string Text)[] Commands =
        [("RIShopBom", "Bảng BOM"), ("RIBomManager", "Quản lý BOM"), ("RIBom", "Bảng vật tư"), ("RINesting", "Xếp phôi trên tấm"), ("RIEdgeFlange", "Gập mép tấm")];

    /// <summary>
    /// Every word of the query must match the name or the text after folding. "xep PHÔI tam" leaves
    /// only RINesting, "RIBOM" misses RIShopBom, and the double space in "bảng  BOM" splits into
    /// two words. A blank query finds nothing.
    /// </summary>
    [Theory]
    [InlineData("bom", "RIBom RIBomManager RIShopBom")]
    [InlineData("RIBOM", "RIBom RIBomManager")]
    [InlineData("tam", "RIEdgeFlange RINesting")]
    [InlineData("bảng  BOM", "RIBom RIShopBom")]
    [InlineData("xep PHÔI tam", "RINesting")]
    [InlineData(" ", "")]
    public void SearchFoldsAccentsNeedsEveryWordAndRanks(string query, string names) =>
        Assert.Equal(names, string.Join(" ", CommandSearch.Find(Commands, c => c.Name, c => [c.Text], query).Select(c => c.Name)));

    /// <summary>
    /// Fold lowercases, drops diacritics including đ, turns tabs and runs of spaces into single
    /// spaces, and trims the ends.
    /// </summary>
    [Fact]
    public void FoldDropsAccentsAndCase() => Assert.Equal("nhom don ga", CommandSearch.Fold("  Nhôm  ĐƠN\tgà "));

    [Theory]
    [InlineData(UiLanguage.Vi, "Lỗ")]
    [InlineData(UiLanguage.En, "Hole")]
    [InlineData(UiLanguage.Ja, "穴")]
    public void LabelsFollowTheLanguage(UiLanguage language, string label)
    {
        // Find ignores case here ("rihole"). A command built with only one non-empty label shows
        // that label in every language.
        Assert.Equal(label, CommandCatalog.Find("rihole").Label(language));
        Assert.Equal("Own", new CommandInfo("RIOwn", "sys", "Own", "", "", "").Label(language));
    }

    [Fact]
    public void MergedCommandsAreHidden()
    {
        // Exactly two merged commands are expected, in this order. A merged command names its
        // target in AliasOf and is left out of VisibleInGroup.
        Assert.Equal(["RINormalCut", "RITitleBlock"], CommandCatalog.MergedCommands.Select(c => c.Name));
        Assert.Equal("RICut", CommandCatalog.Find("RINormalCut").AliasOf);
        Assert.DoesNotContain(CommandCatalog.VisibleInGroup("form"), c => c.Name == "RINormalCut");
    }

    /// <summary>
    /// ParseLanguage trims and accepts country-style codes (VN, jp). Unknown codes and null give
    /// English, and the ! only lets null through to the call.
    /// </summary>
    [Theory]
    [InlineData(" VN ", UiLanguage.Vi)]
    [InlineData("jp", UiLanguage.Ja)]
    [InlineData("fr", UiLanguage.En)]
    [InlineData(null, UiLanguage.En)]
    public void LanguageFromCode(string? code, UiLanguage language) => Assert.Equal(language, CommandCatalog.ParseLanguage(code!));

    /// <summary>
    /// OfModule ignores surrounding spaces and case. An empty assembly name belongs to no package.
    /// </summary>
    [Theory]
    [InlineData(" jaldatec.tools.SHEETMETAL ", "sheetmetal")]
    [InlineData("JaldaTec.Tools.BomManager", "assembly")]
    [InlineData("", null)]
    public void PackageOfModule(string assembly, string? package) => Assert.Equal(package, ProductPackages.OfModule(assembly)?.Id);

    /// <summary>
    /// For a packaged module the tab becomes the package's tab and the module's own tab becomes the
    /// group, unless it is empty or already the package tab, in which case the given group stays.
    /// Other modules keep their trimmed tab and group.
    /// </summary>
    [Theory]
    [InlineData(SheetMetal, "Flanges", "Edge", "Tôn tấm", "Flanges")]
    [InlineData(SheetMetal, "Tôn tấm", "Edge", "Tôn tấm", "Edge")]
    [InlineData(SheetMetal, "", "Edge", "Tôn tấm", "Edge")]
    [InlineData("JaldaTec.Tools.Other", " Tab ", " Group ", "Tab", "Group")]
    public void PlacementPutsPackagedModulesInTheirPackageTab(string assembly, string tab, string group, string outTab, string outGroup) =>
        Assert.Equal((outTab, outGroup), ProductPackages.Placement(assembly, tab, group));

    [Theory]
    [InlineData("RISmBlank", "fabrication")]
    [InlineData("RIDraftCheck", "extras")]
    [InlineData("RIBom", "assembly")]
    [InlineData("RIHelp", "host")]
    public void PackageOfCommandByNameThenGroup(string command, string package)
    {
        // A command whose name and group match nothing falls back to the host package.
        Assert.Equal(package, ProductPackages.OfCommand(CommandCatalog.Find(command)).Id);
        Assert.Equal("host", ProductPackages.OfCommand(new CommandInfo("RIOwn", "none", "", "", "", "")).Id);
    }

    [Theory]
    [InlineData("sus-304", "SUS304")]
    [InlineData("Inox", "SUS304")]
    [InlineData("alumin", "A5052")]
    [InlineData("Titan", null)]
    [InlineData(" ", null)]
    public void MaterialByIdThenNamePrefix(string key, string? id)
    {
        // Lookup tries the id while ignoring case and the hyphen, then a name prefix. A miss or a
        // blank key gives null from Find and SS400's index from IndexOf.
        Assert.Equal(id, MaterialCatalog.Find(key)?.Id);
        Assert.Equal(id ?? "SS400", MaterialCatalog.All[MaterialCatalog.IndexOf(key)].Id);
    }

    [Fact]
    public void MaterialFallsBackToTensileYieldAndSteelModulus()
    {
        // Zero yield, zero modulus and an empty cut group fall back to derived or default values:
        // a tensile strength of 400 yields 240 MPa, with 205 GPa and "Steel".
        var m = new FabMaterial(new MaterialRow { TensileMpa = 400, YieldMpa = 0, ModulusGpa = 0, CutGroup = "" });
        Assert.Equal((240.0, 205.0, "Steel"), (m.YieldMpa, m.ModulusGpa, m.CutGroup));
    }
}
