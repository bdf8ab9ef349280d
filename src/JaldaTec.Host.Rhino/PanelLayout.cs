using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JaldaTec.Host.Rhino;

/// <summary>Bố cục của người dùng: các tab, mỗi tab các nhóm, mỗi nhóm các module (theo tên).</summary>
public sealed class PanelLayout
{
    public List<LayoutTab> Tabs { get; set; } = new();
    /// <summary>Tên module → tên tab giao diện riêng người dùng đã đổi.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)] // đọc file vẫn giữ so sánh không phân biệt hoa thường
    public Dictionary<string, string> PanelTabNames { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Hidden { get; set; } = new();
    public List<string> GroupedByCommand { get; set; } = new();

    /// <summary>
    /// Keys come out in tab, group, item order. A key placed in two groups appears twice.
    /// </summary>
    public IEnumerable<string> AllModuleKeys => Tabs.SelectMany(t => t.Groups).SelectMany(g => g.Items);

    /// <summary>
    /// Removes every case variant from every group, but keeps emptied groups and tabs and leaves
    /// Hidden alone. A removed key that is not hidden comes back on the next Sync.
    /// </summary>
    public void Remove(string moduleKey)
    {
        foreach (var group in Tabs.SelectMany(t => t.Groups))
            group.Items.RemoveAll(k => string.Equals(k, moduleKey, StringComparison.OrdinalIgnoreCase));
    }

    public void Hide(string moduleKey)
    {
        if (!IsHidden(moduleKey)) Hidden.Add(moduleKey);
    }

    public void Unhide(string moduleKey) =>
        Hidden.RemoveAll(k => string.Equals(k, moduleKey, StringComparison.OrdinalIgnoreCase));

    public bool IsHidden(string moduleKey) => Hidden.Contains(moduleKey, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// LayoutGroup declares no Equals, so this finds the tab holding this very instance, not one
    /// with an equal name.
    /// </summary>
    public LayoutTab? FindTabOf(LayoutGroup group) => Tabs.FirstOrDefault(t => t.Groups.Contains(group));

    /// <summary>
    /// A rename that is blank or whitespace falls back to the module's default title.
    /// </summary>
    public string PanelTitle(string moduleName, string defaultTitle) =>
        PanelTabNames.TryGetValue(moduleName, out var title) && !string.IsNullOrWhiteSpace(title) ? title : defaultTitle;

    public bool IsGroupedByCommand(string moduleName) =>
        GroupedByCommand.Contains(moduleName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Remove-then-add keeps at most one entry, spelt as last given and moved to the end.
    /// </summary>
    public void SetGroupedByCommand(string moduleName, bool grouped)
    {
        GroupedByCommand.RemoveAll(k => string.Equals(k, moduleName, StringComparison.OrdinalIgnoreCase));
        if (grouped) GroupedByCommand.Add(moduleName);
    }
}

public sealed class LayoutTab
{
    /// <summary>
    /// Each new tab gets a fresh Id. When loaded from JSON, the stored Id replaces it through the
    /// init setter.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public List<LayoutGroup> Groups { get; set; } = new();
}

public sealed class LayoutGroup
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public List<string> Items { get; set; } = new();
}

/// <summary>Vị trí mặc định của một module: tab và nhóm nó tự khai.</summary>
public sealed class ModuleTileInfo
{
    public string Key { get; set; } = "";
    public string TabName { get; set; } = "";
    public string GroupPath { get; set; } = "";
}

/// <summary>Một file JSON trong <c>%LocalAppData%\JaldaTec</c>; đọc lỗi thì coi như chưa có.</summary>
public class JsonFileStore<T> where T : class
{
    public JsonFileStore(string path) => Path = path;

    public string Path { get; }

    /// <summary>
    /// DoNotVerify returns the path even when the folder does not exist yet. Save creates the
    /// JaldaTec folder on first write.
    /// </summary>
    public static string DefaultPath(string fileName) => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "JaldaTec", fileName);

    public T? Load()
    {
        // Returns null both for a missing file and for a file holding JSON null. Only the log
        // tells these apart from a corrupt file.
        try { return File.Exists(Path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(Path)) : null; }
        catch (Exception ex)
        {
            Loader.JaldaTecLog.Warn("Đọc " + Path + " lỗi: " + ex.Message);
            return null;
        }
    }

    public void Save(T value)
    {
        try
        {
            // Save, Load and Delete never throw to the caller. Failures are only logged.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            File.WriteAllText(Path, JsonSerializer.Serialize(value));
        }
        catch (Exception ex) { Loader.JaldaTecLog.Warn("Ghi " + Path + " lỗi: " + ex.Message); }
    }

    public void Delete()
    {
        try { File.Delete(Path); }
        catch (Exception ex) { Loader.JaldaTecLog.Warn("Xoá " + Path + " lỗi: " + ex.Message); }
    }
}

/// <summary>Lưu bố cục bảng; dựng bố cục mặc định và thêm module mới vào bố cục cũ.</summary>
public sealed class LayoutStore : JsonFileStore<PanelLayout>
{
    public LayoutStore(string path) : base(path) { }

    public static PanelLayout BuildDefault(List<ModuleTileInfo> tiles)
    {
        var layout = new PanelLayout();
        Sync(layout, tiles);
        return layout;
    }

    /// <summary>Thêm vào tab/nhóm tự khai các module bố cục chưa có và chưa bị ẩn; true nếu có thay đổi.</summary>
    public static bool Sync(PanelLayout layout, List<ModuleTileInfo> tiles)
    {
        // Keys already placed or hidden count as known, so a hidden module is never added back.
        // known.Add also skips a repeated tile key in the same list, so the first tile wins. Case
        // is ignored.
        var known = new HashSet<string>(layout.AllModuleKeys.Concat(layout.Hidden), StringComparer.OrdinalIgnoreCase);
        var changed = false;
        // Tiles with a blank key are skipped. A blank tab or group falls back to the default names
        // below.
        foreach (var tile in tiles.Where(t => !string.IsNullOrWhiteSpace(t.Key) && known.Add(t.Key)))
        {
            var tabName = string.IsNullOrWhiteSpace(tile.TabName) ? "Công cụ" : tile.TabName.Trim();
            var groupName = string.IsNullOrWhiteSpace(tile.GroupPath) ? "Chung" : tile.GroupPath.Trim();
            // Tab and group names match exactly after trimming and are case-sensitive, unlike
            // module keys. "Tools" and "tools" become two tabs.
            var tab = layout.Tabs.FirstOrDefault(t => t.Name == tabName);
            if (tab == null) layout.Tabs.Add(tab = new LayoutTab { Name = tabName });
            var group = tab.Groups.FirstOrDefault(g => g.Name == groupName);
            if (group == null) tab.Groups.Add(group = new LayoutGroup { Name = groupName });
            group.Items.Add(tile.Key);
            changed = true;
        }
        return changed;
    }
}
