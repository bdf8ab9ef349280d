namespace JaldaTec.Host.Rhino;

/// <summary>Tuỳ chọn bảng: chế độ gọn, lệnh yêu thích, lệnh gần đây, nhóm đang thu gọn, ngôn ngữ giao diện.</summary>
public sealed class PanelPrefs
{
    private const int RecentLimit = 10;

    public bool Compact { get; set; }
    /// <summary>Mã ngôn ngữ chọn bằng RILanguage ("vi", "en", "ja"); null = theo ngôn ngữ hiển thị của Windows.</summary>
    public string? Language { get; set; }
    public List<string> Favorites { get; set; } = new();
    public List<string> Recent { get; set; } = new();
    public List<string> Collapsed { get; set; } = new();

    public bool IsFavorite(string key) => Favorites.Contains(key, StringComparer.OrdinalIgnoreCase);

    public void ToggleFavorite(string key)
    {
        // A count of 0 means the key was not a favourite, so it is added. Otherwise every case
        // variant is removed.
        if (Favorites.RemoveAll(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) == 0)
            Favorites.Add(key);
    }

    /// <summary>Ghi một lần dùng: lệnh lên đầu danh sách gần đây; true nếu danh sách đổi.</summary>
    public bool Touch(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return false;
        // Touching the newest entry again changes nothing, so the caller can skip saving.
        if (Recent.Count > 0 && string.Equals(Recent[0], key, StringComparison.OrdinalIgnoreCase)) return false;
        Recent.RemoveAll(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
        Recent.Insert(0, key);
        // Keeps the 10 newest. For example, an 11th distinct key drops the oldest one.
        if (Recent.Count > RecentLimit) Recent.RemoveRange(RecentLimit, Recent.Count - RecentLimit);
        return true;
    }

    /// <summary>
    /// Compares ordinally and case-sensitively, unlike Favorites and Recent.
    /// </summary>
    public bool IsCollapsed(string key) => Collapsed.Contains(key, StringComparer.Ordinal);

    public void SetCollapsed(string key, bool collapsed)
    {
        Collapsed.Remove(key);
        if (collapsed) Collapsed.Add(key);
    }
}
