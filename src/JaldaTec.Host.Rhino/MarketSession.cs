using System.Security.Cryptography;
using System.Text;
using JaldaTec.Market;

namespace JaldaTec.Host.Rhino;

/// <summary>
/// Phiên chợ dùng chung của plug-in: một MarketClient, một RhinoContext, tuỳ chọn và bố cục bảng,
/// phiên bản module người dùng ghim, và sự kiện "danh sách module đã đổi".
/// </summary>
public static class MarketSession
{
    /// <summary>
    /// The client is created on first use of Client, not when the class is first touched.
    /// </summary>
    private static readonly Lazy<MarketClient> LazyClient = new(() =>
        new MarketClient(JaldaTecConfig.ServerUrl, JaldaTecConfig.ProductId, MachineId()));
    private static RhinoContext? _context;

    public static MarketClient Client => LazyClient.Value;
    public static RhinoContext Context => _context ??= new RhinoContext();
    public static JsonFileStore<PanelPrefs> PrefsStore { get; } = new(JsonFileStore<PanelPrefs>.DefaultPath("panel-prefs.json"));
    /// <summary>
    /// Loaded once. Changes stay in this instance until PrefsStore.Save is called.
    /// </summary>
    public static PanelPrefs Prefs { get; } = PrefsStore.Load() ?? new PanelPrefs();
    public static LayoutStore Layout { get; } = new(LayoutStore.DefaultPath("panel-layout.json"));

    /// <summary>Id module → phiên bản người dùng ghim ở trang chi tiết.</summary>
    public static Dictionary<string, string> PinnedVersions { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static event EventHandler? ModulesChanged;

    public static void NotifyModulesChanged() => ModulesChanged?.Invoke(null, EventArgs.Empty);

    public static Task<IReadOnlyList<CachedModule>> RefreshModulesAsync(CancellationToken ct = default) =>
        Client.GetRunnableModulesAsync(PinnedVersions, ct);

    public static void Shutdown()
    {
        // After Shutdown, the next read of Context creates a new RhinoContext.
        _context?.Dispose();
        _context = null;
    }

    /// <summary>Mã máy: băm tên máy, không đổi giữa các lần chạy trên cùng máy.</summary>
    private static string MachineId() => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes("JaldaTec|" + Environment.MachineName))).ToLowerInvariant()[..32];
}
