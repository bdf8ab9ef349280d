using System.Globalization;
using System.Linq;

namespace JaldaTec.Kernel.Ui;

/// <summary>
/// Tìm lệnh cho thanh tìm: bỏ dấu tiếng Việt, về chữ thường rồi so với tên lệnh (bỏ tiền tố
/// "ri") và các chuỗi mô tả. Khớp nếu MỌI từ trong yêu cầu đều có mặt.
/// Xếp: 0 trùng tên lệnh → 1 tên bắt đầu bằng từ đầu → 2 tên chứa từ đầu → 3 có từ mô tả
/// bắt đầu bằng từ đầu → 4 còn lại. Cùng hạng thì theo tên.
/// </summary>
public static class CommandSearch
{
    /// <summary>Bỏ dấu, về chữ thường invariant và gộp khoảng trắng — Việt ("Nhôm","Đơn").</summary>
    public static string Fold(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }
        string formD = text.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(formD.Length);
        bool lastWasSpace = false;
        foreach (char ch in formD)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }
            char mapped = ch == 'đ' || ch == 'Đ' ? 'd' : char.ToLowerInvariant(ch);
            if (char.IsWhiteSpace(mapped))
            {
                if (!lastWasSpace && sb.Length > 0)
                {
                    sb.Append(' ');
                }
                lastWasSpace = true;
                continue;
            }
            lastWasSpace = false;
            sb.Append(mapped);
        }
        return sb.ToString().TrimEnd().Normalize(System.Text.NormalizationForm.FormC);
    }

    /// <summary>Tên lệnh đã bỏ dấu và bỏ tiền tố "ri" (nếu còn ký tự sau đó), để gõ "bom"
    /// khớp "RIBom".</summary>
    private static string Core(string name)
    {
        string c = Fold(name);
        return c.StartsWith("ri", System.StringComparison.Ordinal) && c.Length > 2
            ? c.Substring(2)
            : c;
    }

    public static System.Collections.Generic.List<T> Find<T>(
        System.Collections.Generic.IEnumerable<T> items,
        System.Func<T, string> name,
        System.Func<T, System.Collections.Generic.IEnumerable<string>> texts,
        string query,
        int max = 40)
    {
        string q = Fold(query);
        if (q.Length == 0)
        {
            return new System.Collections.Generic.List<T>();
        }
        string[] parts = q.Split(' ');
        string first = parts[0];
        var hits = new System.Collections.Generic.List<(T Item, int Rank, string Name)>();
        foreach (T item in items)
        {
            string n = name(item) ?? "";
            string core = Core(n);
            string[] words = (texts(item) ?? Enumerable.Empty<string>()).Select(Fold).Where(s => s.Length > 0).ToArray();
            string hay = core + " " + Fold(n) + " " + string.Join(" ", words);
            if (!parts.All(t => hay.IndexOf(t, System.StringComparison.Ordinal) >= 0))
            {
                continue;
            }
            string noSpace = q.Replace(" ", "");
            int rank = core == noSpace || Fold(n) == noSpace ? 0
                : core.StartsWith(first, System.StringComparison.Ordinal) ? 1
                : core.IndexOf(first, System.StringComparison.Ordinal) >= 0 ? 2
                : words.Any(s => s.Split(' ').Any(w => w.StartsWith(first, System.StringComparison.Ordinal))) ? 3
                : 4;
            hits.Add((item, rank, n));
        }
        return hits.OrderBy(s => s.Rank)
            .ThenBy(s => s.Name, System.StringComparer.OrdinalIgnoreCase)
            .Take(max)
            .Select(s => s.Item)
            .ToList();
    }
}

/// <summary>
/// Gói sản phẩm: một nhóm module (theo tên assembly) với tên hiển thị tiếng Việt/Anh/Nhật.
/// </summary>
public sealed class ProductPackage
{
    public ProductPackage(string id, string vi, string en, string ja,
        bool inLine, params string[] modules)
    {
        Id = id;
        Vi = vi;
        En = en;
        Ja = ja;
        InLine = inLine;
        Modules = modules;
    }

    public string Id { get; }
    public string Vi { get; }
    public string En { get; }
    public string Ja { get; }

    public bool InLine { get; }

    /// <summary>Assembly trọn bộ của gói.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Modules { get; }

    /// <summary>Tên gói theo ngôn ngữ giao diện.</summary>
    public string Text(UiLanguage l) => l switch
    {
        UiLanguage.En => En,
        UiLanguage.Ja => Ja,
        _ => Vi,
    };
}

/// <summary>
/// Danh mục gói và cách suy ra gói của một module hoặc một lệnh.
/// </summary>
public static class ProductPackages
{
    public static readonly System.Collections.Generic.IReadOnlyList<ProductPackage> All =
        new ProductPackage[]
        {
            new("host", "JaldaTec", "JaldaTec", "JaldaTec", true,
                "JaldaTec.Host.Rhino"),
            new("sheetmetal", "Tôn tấm", "Sheet Metal", "板金", true,
                "JaldaTec.Tools.SheetMetal", "JaldaTec.Tools.PartInfo"),
            new("assembly", "Lắp ráp", "Assembly", "アセンブリ", true,
                "JaldaTec.Tools.Assembly", "JaldaTec.Tools.BomManager", "JaldaTec.Tools.ModelCheck"),
            new("drawing", "Bản vẽ", "Drawing", "図面", true,
                "JaldaTec.Tools.Drawing", "JaldaTec.Tools.ShopDrawing"),
            new("fabrication", "Gia công", "Fabrication", "加工", true,
                "JaldaTec.Tools.CutPrep", "JaldaTec.Tools.Nesting", "JaldaTec.Tools.SmBlank"),
            new("extras", "Mở rộng", "Extensions", "拡張", false,
                "JaldaTec.Tools.TubeDraw", "JaldaTec.Tools.FeatureTree", "JaldaTec.Tools.Teamwork",
                "JaldaTec.Tools.PyScripts", "JaldaTec.Tools.Illustrator", "JaldaTec.Tools.CorelDraw",
                "JaldaTec.Tools.Ifc", "JaldaTec.Tools.ImageCnc"),
        };

    private static readonly System.Collections.Generic.Dictionary<string, string> GroupPackage =
        new(System.StringComparer.Ordinal)
        {
            ["sm"] = "sheetmetal", ["corner"] = "sheetmetal", ["form"] = "sheetmetal",
            ["flat"] = "sheetmetal", ["tree"] = "sheetmetal", ["smtool"] = "sheetmetal",
            ["asm"] = "assembly", ["check"] = "assembly", ["bom"] = "assembly",
            ["drw"] = "drawing", ["shop"] = "drawing",
            ["cut"] = "fabrication",
            ["import"] = "extras", ["sys"] = "host"
        };

    /// <summary>Lấy gói theo id (null nếu không có).</summary>
    public static ProductPackage Find(string id)
        => All.FirstOrDefault(p => string.Equals(p.Id, id, System.StringComparison.Ordinal));

    /// <summary>
    /// Gói chứa module theo tên assembly (không phân biệt hoa thường). Rỗng hoặc không
    /// thuộc gói nào → null.
    /// </summary>
    public static ProductPackage OfModule(string assemblyName)
        => string.IsNullOrWhiteSpace(assemblyName)
            ? null
            : All.FirstOrDefault(p => p.Modules.Any(
                m => string.Equals(m, assemblyName.Trim(), System.StringComparison.OrdinalIgnoreCase)));

    /// <summary>Vị trí (tab, nhóm) hiển thị của module. Module thuộc gói thì tab là tên gói,
    /// nhóm là tab gốc (nếu khác tên gói) hoặc nhóm gốc; không thuộc gói thì giữ nguyên.</summary>
    public static (string, string) Placement(
        string assemblyName, string tabName, string groupPath)
    {
        string tab = (tabName ?? "").Trim();
        string group = (groupPath ?? "").Trim();
        ProductPackage pkg = OfModule(assemblyName);
        if (pkg is null)
        {
            return (tab, group);
        }
        string outTab = pkg.Vi;
        // Tab gốc khác tên gói được giữ làm nhánh trong gói.
        string outGroup = tab.Length > 0 && !string.Equals(tab, pkg.Vi, System.StringComparison.Ordinal)
            ? tab
            : group;
        return (outTab, outGroup);
    }

    /// <summary>Tên lệnh → gói chứa.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> CommandPackage =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["RISmBlank"] = "fabrication",
            ["RITubeDraw"] = "extras",
            ["RIDraftCheck"] = "extras",
            ["RIThicknessCheck"] = "extras",
            ["RIDeviation"] = "extras",
        };

    /// <summary>Suy ra gói của một lệnh: tra theo tên lệnh, rồi theo nhóm; không có thì
    /// về gói "host".</summary>
    public static ProductPackage OfCommand(CommandInfo c)
    {
        string id = CommandPackage.TryGetValue(c.Name, out string byName)
            ? byName
            : GroupPackage.TryGetValue(c.Group, out string byGroup) ? byGroup : "host";
        return Find(id);
    }

    /// <summary>Tìm gói theo tên tiếng Việt đã lưu.</summary>
    public static ProductPackage ByStoredName(string stored)
        => All.FirstOrDefault(p => string.Equals(p.Vi, stored, System.StringComparison.Ordinal));
}
