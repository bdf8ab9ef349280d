/*
 * Shows licensed, non-expired modules as icon tiles in a Rhino panel, arranged into the tabs and
 * groups of a saved layout, plus tabs for module-supplied interfaces, development modules, and a
 * pinned tab of favorite and recent commands. BuildTabs is the central rebuild. It clears all
 * per-build state, loads or creates the layout, syncs it with the module list, and makes tiles
 * that also register searchable commands. It then starts a background warm-up, which a generation
 * counter cancels when it goes stale. Rhino selection, document and command events re-check which
 * tiles can run. Static members edit the live panel's layout when one is loaded, or the stored
 * layout otherwise.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rhino;
using JaldaTec.Contracts;
using JaldaTec.Loader;
using JaldaTec.Market;
using JaldaTec.Kernel.Diagnostics;
using JaldaTec.Kernel.Ui;
using JaldaTec.Fab.Ui;

namespace JaldaTec.Host.Rhino;

/// <summary>
/// Bảng JaldaTec trong Rhino: hiển thị các module đã mua thành ô lớn có icon liền
/// chữ, sắp xếp theo tab và nhóm; ô bị khoá khi chưa chạy được trên tài liệu hiện tại.
/// </summary>
[System.Runtime.InteropServices.Guid("2E7B9D14-5A38-42C6-8F71-0D3E6A9C4B25")]
public partial class ModulePanelControl : UserControl
{
    /// <summary>Một lệnh có thể tìm và chạy từ bảng.</summary>
    private sealed class PanelCommand
    {
        /// <summary>
        /// Built by CommandKey: the Rhino command name when there is one, otherwise module name, a
        /// bar and the command id. Favorites and recent entries are stored under this key, so
        /// changing the format stops stored keys from matching any registered command.
        /// </summary>
        public string Key = "";                 // khoá ổn định dùng cho yêu thích/gần đây
        /// <summary>
        /// A null name decides two things in Register: no catalog texts are added, and Run is
        /// wrapped so the command is recorded as recently used.
        /// </summary>
        public string? Name;                    // tên lệnh Rhino, null nếu lệnh không có tên
        public string Label = "";
        public string Tooltip = "";
        public string Module = "";              // nguồn hiển thị
        public ImageSource? Icon;
        /// <summary>
        /// Defaults to a no-op, so invoking a command that was built without an action does nothing
        /// instead of failing.
        /// </summary>
        public Action Run = () => { };
        /// <summary>
        /// Filled by Register from the label, tooltip, module, name and, for catalogued names, the
        /// catalog labels and texts in three languages; Find matches queries against these.
        /// </summary>
        public string[] Texts = Array.Empty<string>();   // mọi chuỗi dùng khi tìm kiếm
    }

    /// <summary>Một ô lệnh của module kèm điều kiện để chạy được.</summary>
    private sealed class TileEntry
    {
        /// <summary>
        /// Assigned by MakeTile right after the button is made, so it is set on every entry that
        /// reaches _tiles.
        /// </summary>
        public Button Button = null!;
        public CachedModule Module = null!;
        public string CommandId = "";
        public string? CommandName;
        /// <summary>
        /// Flags that UpdateTileStates ANDs with the active document scope; a tile is blocked when
        /// the result is zero.
        /// </summary>
        public ModuleDocumentScope Documents = ModuleDocumentScope.All;
        /// <summary>
        /// Flags compared with the current selection kinds; None means the tile needs no selection.
        /// </summary>
        public ModuleSelectionKind RequiredSelection;
        public ModuleModelRequirement RequiredModel;
        /// <summary>
        /// The tooltip without any blocked reason. UpdateTileStates rebuilds the shown tooltip from
        /// it on every pass, so reasons never pile up across passes.
        /// </summary>
        public string BaseTooltip = "";
    }

    /// <summary>Tab giao diện riêng của module; Pending = chưa dựng nội dung.</summary>
    private sealed class PanelTabTag
    {
        /// <summary>
        /// The module whose interface fills the tab; FillPanelTab asks the client to build its
        /// panel.
        /// </summary>
        public CachedModule Module = null!;
        /// <summary>
        /// The title the module itself supplies. RenameTabButton_Click compares against it so that
        /// renaming back to it removes the stored override instead of saving a copy.
        /// </summary>
        public string OriginalTitle = "";
        /// <summary>
        /// True while the tab only holds a placeholder. FillPanelTab clears it before building, so
        /// a second queued fill for the same tab does nothing.
        /// </summary>
        public bool Pending;
    }

    /// <summary>
    /// Static and keyed by tool instance, so an interface a development module creates is made once
    /// and reused by every rebuild and every panel instance. Before reuse it must be detached from
    /// its previous parent, as AddDevModuleTabs does.
    /// </summary>
    private static readonly Dictionary<IModuleTool, FrameworkElement> DevPanels = new();
    /// <summary>
    /// Case-insensitive map from command key to searchable command. BuildTabs clears it and
    /// Register refills it as tiles are made. A later registration with the same key replaces the
    /// earlier one, so two tiles with one Rhino command name give one search entry.
    /// </summary>
    private readonly Dictionary<string, PanelCommand> _commands = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The shared preference object; every change here is written through SavePrefs right after it
    /// is made.
    /// </summary>
    private PanelPrefs _prefs = MarketSession.Prefs;
    /// <summary>
    /// Null whenever no pinned tab is shown; RefreshPinnedTab and FillPinnedTab test this to decide
    /// whether to create, refill or drop the tab.
    /// </summary>
    private TabItem? _pinnedTab;
    /// <summary>
    /// Duration of the last Find call only, exposed through LastSearchMs.
    /// </summary>
    private double _lastSearchMs;

    /// <summary>
    /// Raised through RaiseLayoutChanged after each layout save, both from the live panel and from
    /// the static paths that edit the stored layout directly.
    /// </summary>
    internal static event Action? LayoutChanged;
    /// <summary>
    /// Set on every Loaded. Being weak, it does not keep a closed panel alive. Current also
    /// requires IsLoaded, so static helpers fall back to the stored layout once the panel is
    /// unloaded.
    /// </summary>
    private static WeakReference<ModulePanelControl>? _current;
    private static ModulePanelControl? Current =>
        _current != null && _current.TryGetTarget(out var p) && p.IsLoaded ? p : null;
    /// <summary>
    /// Taken from the class's Guid attribute; ShowPanel passes it to Rhino's panel API.
    /// </summary>
    public static Guid PanelId => typeof(ModulePanelControl).GUID;

    /// <summary>
    /// One entry per module tile of the current build, cleared by BuildTabs. Only these tiles are
    /// enabled or disabled by UpdateTileStates; pinned and development tiles are not listed here.
    /// </summary>
    private readonly List<TileEntry> _tiles = new();
    /// <summary>
    /// Holds only non-expired modules: both ReloadAsync and RunnableModulesAsync filter out expired
    /// ones before assigning.
    /// </summary>
    private IReadOnlyList<CachedModule> _modules = Array.Empty<CachedModule>();
    /// <summary>
    /// Language code the labels were last built in. OnEndCommand compares against it to skip
    /// rebuilding when the language has not changed.
    /// </summary>
    private string _builtLanguage = "";
    /// <summary>
    /// Null when there are no modules or before the first build. Edit handlers, drops and menus
    /// check it and do nothing while it is null.
    /// </summary>
    private PanelLayout? _layout;
    private bool _editMode;
    /// <summary>
    /// Screen position of the last left press on a tile; StartTileDrag measures movement from it
    /// against the system drag threshold.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Prevents overlapping ReloadAsync runs; a call made while one is in flight returns at once.
    /// </summary>
    private bool _loading;
    private bool _verticalTabHeaders;
    /// <summary>
    /// Incremented by each BuildTabs. WarmUpAsync captures the value and stops as soon as it
    /// differs, so a warm-up never acts on tiles from an older build.
    /// </summary>
    private int _warmGeneration;
    /// <summary>
    /// Modules described only from their manifest during the current build. BuildTabs hands a copy
    /// to WarmUpAsync and clears this list on the next build.
    /// </summary>
    private readonly List<CachedModule> _warmPending = new();
    /// <summary>
    /// Per-build cache of Describe results, including null results, so a module is described at
    /// most once per build; BuildTabs clears it.
    /// </summary>
    private readonly Dictionary<CachedModule, ModuleLoader.ModuleDescription?> _described = new();
    /// <summary>
    /// Version shown in the update banner; the skip button records it as the skipped version.
    /// </summary>
    private string _pendingUpdateVersion = "";
    /// <summary>
    /// Scroll offsets keyed by TabKey. BuildTabs never clears this map, so offsets survive rebuilds
    /// and are restored through KeepScroll.
    /// </summary>
    private readonly Dictionary<string, double> _scroll = new(StringComparer.Ordinal);

    public ModulePanelControl()
    {
        // Must run first: every named element used below is created by it.
        InitializeComponent();
        FabDesign.Attach(this);
        RefreshButton.Content = FabDesign.Icon("\uE72C", 13, "RI.OnAccent");
        // If the setting cannot be read, the exception is swallowed and headers stay horizontal.
        try { _verticalTabHeaders = JaldaTecConfig.VerticalTabHeaders; } catch { }
        InitSearch();
        ApplyTexts();
        // Placeholder status until ReloadAsync replaces it with a count, a server status or an
        // error.
        StatusText.Text = HostText.L("Đang tải...");

        // Designer chỉ cần dựng cây control tĩnh; không đụng store/network.
        if (DesignerProperties.GetIsInDesignMode(this)) return;
        // Global subscriptions are made on Loaded and removed on Unloaded, so the panel only
        // reacts to Rhino and store events while it is in the visual tree.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Only selection of a pending module interface tab triggers work; see
        // ModuleTabs_SelectionChanged.
        ModuleTabs.SelectionChanged += ModuleTabs_SelectionChanged;
    }

    /// <summary>
    /// Module vừa xong một lệnh: tab Yêu thích phải phản ánh "Gần đây" ngay,
    /// không chờ người dùng bấm vào đúng tab đó.
    /// </summary>
    private void OnModuleCommandRan(string name) =>
        Dispatcher.BeginInvoke(RefreshPinnedTab, System.Windows.Threading.DispatcherPriority.Background);

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Refreshed on every load, so Current points at the panel instance that is actually shown.
        _current = new(this);
        MarketSession.ModulesChanged += OnModulesChanged;
        RhinoDoc.SelectObjects += OnSelectionChanged;
        RhinoDoc.DeselectObjects += OnSelectionChanged;
        RhinoDoc.DeselectAllObjects += OnSelectionChanged;
        RhinoDoc.EndOpenDocument += OnDocumentChanged;
        RhinoDoc.NewDocument += OnDocumentChanged;
        // Checked on every finished Rhino command so that a change of interface language is picked
        // up; see OnEndCommand.
        global::Rhino.Commands.Command.EndCommand += OnEndCommand;
        ModuleCommands.Ran += OnModuleCommandRan;
        // Both tasks are fire-and-forget; each catches and reports its own errors, so an
        // unobserved failure cannot surface here.
        _ = ReloadAsync();
        _ = CheckUpdateAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Each subscription made in OnLoaded is removed here. A handler left on these static
        // events would keep the control reachable and run it while detached.
        MarketSession.ModulesChanged -= OnModulesChanged;
        RhinoDoc.SelectObjects -= OnSelectionChanged;
        RhinoDoc.DeselectObjects -= OnSelectionChanged;
        RhinoDoc.DeselectAllObjects -= OnSelectionChanged;
        RhinoDoc.EndOpenDocument -= OnDocumentChanged;
        RhinoDoc.NewDocument -= OnDocumentChanged;
        global::Rhino.Commands.Command.EndCommand -= OnEndCommand;
        ModuleCommands.Ran -= OnModuleCommandRan;
    }

    // Đổi sang ngôn ngữ khác phải dựng lại nhãn; chú ý không dựng lại trên mọi lệnh.
    private void OnEndCommand(object? sender, global::Rhino.Commands.CommandEventArgs e)
    {
        // Called before Code is read, so the comparison uses the language in effect after the
        // command.
        HostText.Invalidate();
        if (HostText.Code == _builtLanguage) return;
        // ApplyTexts runs before BuildTabs so _builtLanguage is updated first and the rebuilt
        // tiles take the new language.
        Dispatcher.BeginInvoke(() => { ApplyTexts(); BuildTabs(); });
    }

    private void ApplyTexts()
    {
        // Recorded first, so OnEndCommand compares against this language from now on.
        _builtLanguage = HostText.Code;
        // Same content EditModeButton_Click sets, so the button matches edit mode after a language
        // change.
        EditModeButton.Content = _editMode ? IconText("\uE73E", HostText.L("Xong"), "RI.Warning") : IconText("\uE771", HostText.L("Tùy biến"), "RI.TextMuted");
        EditModeButton.ToolTip = HostText.L("Đổi tên tab/nhóm, kéo để sắp xếp hoặc gỡ module");
        RefreshButton.ToolTip = HostText.L("Đồng bộ lại danh sách module với máy chủ");
        OpenMarketButton.Content = IconText("\uE719", HostText.L("Cửa hàng"), "RI.Accent");
        UpdateSkipButton.Content = HostText.L("Bỏ qua");
        UpdateNowButton.Content = HostText.L("Mở Package Manager");
        AddTabButton.Content = IconText("\uE710", "Tab", "RI.TextMuted");
        RenameTabButton.Content = IconText("\uE8AC", HostText.L("Tên tab"), "RI.TextMuted");
        DeleteTabButton.Content = IconText("\uE74D", "Tab", "RI.Danger");
        AddGroupButton.Content = IconText("\uE710", HostText.L("Nhóm"), "RI.TextMuted");
        ResetLayoutButton.Content = IconText("\uE72C", HostText.L("Mặc định"), "RI.TextMuted");
        // Search hint, tooltip and compact button text depend on both language and compact mode,
        // so they are refreshed here and again when compact mode changes.
        ApplySearchTexts();
        EditHintText.Text = HostText.L("Kéo module để đổi vị trí hoặc chuyển tab. Bấm ✕ để gỡ; chuột phải vào nhóm để đổi tên hoặc xoá.");
        ApplyTabHeaderOrientation();
    }

    /// <summary>
    /// Module list changes may arrive off the UI thread, so the reload is queued on the dispatcher.
    /// </summary>
    private void OnModulesChanged(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(() => _ = ReloadAsync());

    /// <summary>
    /// Selection events can arrive in bursts; each queues one UpdateTileStates, which only reads
    /// state and sets enabled flags and tooltips.
    /// </summary>
    private void OnSelectionChanged(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(UpdateTileStates);

    private void OnDocumentChanged(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(UpdateTileStates);

    private async Task ReloadAsync()
    {
        // The flag and the disabled refresh button hold until the finally block, which restores
        // both even when the refresh throws.
        if (_loading) return;
        _loading = true;
        RefreshButton.IsEnabled = false;
        StatusText.Text = HostText.L("Đang đồng bộ…");
        try
        {
            // _modules is assigned only after the await succeeds, so a failed refresh keeps the
            // previous list and skips BuildTabs.
            _modules = (await MarketSession.RefreshModulesAsync()).ToList();
            // Module hết hạn dùng là module không dùng được — không dựng ô, không
            // nạp loader, không đặt vào tab nào.
            _modules = _modules.Where(m => !m.IsExpired).ToList();
            BuildTabs();
            // A status from the client takes precedence; otherwise the text reports zero modules
            // or the module count.
            var status = MarketSession.Client.LastStatus;
            StatusText.Text = string.IsNullOrEmpty(status)
                ? (_modules.Count == 0 ? HostText.L("Chưa có module nào — mở Cửa hàng để bắt đầu.") : string.Format(HostText.L("{0} module"), _modules.Count))
                : status;
        }
        catch (Exception ex)
        {
            JaldaTecLog.Error("Nạp danh sách module lỗi.", ex);
            // The error is shown in the status line and logged, and the existing tabs stay as they
            // were.
            StatusText.Text = HostText.L("Lỗi: ") + ex.Message;
        }
        finally { _loading = false; RefreshButton.IsEnabled = true; }
    }

    // ---------------------------------------------------------------- lệnh & tìm kiếm

    private static string CommandKey(string? name, string module, string commandId) =>
        string.IsNullOrEmpty(name) ? module + "|" + commandId : name;

    /// <summary>
    /// Builds a searchable command from the tile data, adding catalog labels in three languages
    /// when the Rhino command name is catalogued. Commands without a name are wrapped so that
    /// running them also calls Touch, which puts them into the recent list. Named commands run
    /// their action unwrapped. The command is stored in _commands under its key, replacing any
    /// earlier entry with that key.
    /// </summary>
    private PanelCommand Register(string? name, string module, string commandId, string label, string? tooltip, ImageSource? icon, Action run)
    {
        var key = CommandKey(name, module, commandId);
        // Null label parts are kept for now; the array is passed on as-is to search.
        var texts = new List<string?> { label, tooltip, module, name ?? "" };
        if (name != null)
        {
            var info = CommandCatalog.Find(name);
            if (info != null)
                texts.AddRange(new[] { info.LabelVi, info.LabelEn, info.LabelJa, info.Vi, info.En, info.Ja });
        }
        var command = new PanelCommand
        {
            Key = key,
            Name = name,
            Label = label,
            Tooltip = tooltip!,
            Module = module,
            Icon = icon,
            Texts = texts.ToArray()!,
            Run = name != null ? run : () => { run(); Touch(key); },
        };
        // Last registration wins for a key.
        _commands[key] = command;
        return command;
    }

    private void InitSearch()
    {
        // Every text change reruns the search, including clearing the box, which restores the
        // tabs.
        SearchBox.TextChanged += (_, _) => RunSearch(SearchBox.Text);
        SearchBox.PreviewKeyDown += (_, e) =>
        {
            // Enter runs the selected or first result. Escape clears the text, and the TextChanged
            // handler then hides results. Up and Down move the result selection within bounds,
            // only when rows exist.
            switch (e.Key)
            {
                case Key.Enter:
                    RunSearchSelection();
                    e.Handled = true;
                    break;
                case Key.Escape:
                    SearchBox.Text = "";
                    e.Handled = true;
                    break;
                case Key.Down when SearchResults.Items.Count > 0:
                    // Clamped to the last row. For example, with three rows and row 2 selected,
                    // Down stays at 2; from no selection (-1) it moves to row 0.
                    SearchResults.SelectedIndex = Math.Min(SearchResults.Items.Count - 1, SearchResults.SelectedIndex + 1);
                    SearchResults.ScrollIntoView(SearchResults.SelectedItem);
                    e.Handled = true;
                    break;
                case Key.Up when SearchResults.Items.Count > 0:
                    // Clamped at 0, so Up from no selection (-1) also lands on the first row.
                    SearchResults.SelectedIndex = Math.Max(0, SearchResults.SelectedIndex - 1);
                    SearchResults.ScrollIntoView(SearchResults.SelectedItem);
                    e.Handled = true;
                    break;
            }
        };
        // Double-click and Enter inside the list run the same path as Enter in the search box.
        SearchResults.MouseDoubleClick += (_, _) => RunSearchSelection();
        SearchResults.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            RunSearchSelection();
            e.Handled = true;
        };
        // Handled at preview level on the whole control, so Ctrl+F reaches the search box from any
        // focused child of the panel.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.F || (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        };
        // Tile size and labels are fixed when tiles are made, so toggling compact mode saves the
        // preference and rebuilds every tab.
        CompactButton.Click += (_, _) =>
        {
            _prefs.Compact = !_prefs.Compact;
            SavePrefs();
            ApplySearchTexts();
            BuildTabs();
        };
        SearchIcon.Text = "\uE721";
    }

    private void ApplySearchTexts()
    {
        SearchHint.Text = HostText.L("Tìm lệnh… (Ctrl+F)");
        SearchBox.ToolTip = HostText.L("Gõ tên lệnh (RIEdgeFlange), nhãn hoặc mô tả — tiếng Việt có hay không dấu, English, 日本語. Enter chạy lệnh đầu.");
        CompactButton.Content = FabDesign.Icon(_prefs.Compact ? "\uE71D" : "\uE8FD", 13, "RI.TextMuted");
        CompactButton.ToolTip = _prefs.Compact ? HostText.L("Hiện tên dưới icon") : HostText.L("Chế độ gọn: chỉ icon (bảng hẹp)");
    }

    /// <summary>
    /// Commands are matched by their Rhino name (or label when unnamed) plus all Texts, with a
    /// limit argument of 40 passed to the search.
    /// </summary>
    private List<PanelCommand> Find(string query) =>
        CommandSearch.Find(_commands.Values, c => c.Name ?? c.Label, c => c.Texts, query, 40);

    private void RunSearch(string query)
    {
        // The hint hides for any non-empty text. A whitespace-only query still takes the branch
        // below and keeps the tabs visible.
        SearchHint.Visibility = string.IsNullOrEmpty(query) ? Visibility.Visible : Visibility.Collapsed;
        if (string.IsNullOrWhiteSpace(query))
        {
            SearchResults.Visibility = Visibility.Collapsed;
            ModuleTabs.Visibility = Visibility.Visible;
            return;
        }

        // Only the Find call is timed, not building the result rows.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var found = Find(query);
        _lastSearchMs = watch.Elapsed.TotalMilliseconds;

        SearchResults.Items.Clear();
        foreach (var command in found)
            SearchResults.Items.Add(ResultRow(command));
        // No match gives one disabled row without a command tag. Otherwise the first row is
        // preselected, so Enter runs the top match.
        if (found.Count == 0)
            SearchResults.Items.Add(new ListBoxItem
            {
                Content = FabDesign.Caption(HostText.L("Không có lệnh nào khớp."), 12, false, "RI.TextMuted", true),
                IsEnabled = false,
            });
        else
            SearchResults.SelectedIndex = 0;
        // Results and tabs swap visibility; they never show together while a query is active.
        SearchResults.Visibility = Visibility.Visible;
        ModuleTabs.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Builds one result row: icon docked left, a favorite star docked right, and the text filling
    /// the rest. The text is added last because it takes the remaining space. The subtitle joins
    /// name and module with a separator only for named commands. An unnamed command from module M
    /// shows just "M", since a null name concatenates as empty.
    /// </summary>
    private ListBoxItem ResultRow(PanelCommand c)
    {
        var icon = new Image { Source = c.Icon, Width = 22, Height = 22, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(FabDesign.Caption(c.Label, 12.5, true, "RI.Text", false));
        text.Children.Add(FabDesign.Caption(c.Name + (c.Name != null ? "  ·  " : "") + c.Module, 10.5, false, "RI.TextSubtle", false));
        var star = FabDesign.Icon("\uE718", 11, "RI.Warning");
        star.Visibility = _prefs.IsFavorite(c.Key) ? Visibility.Visible : Visibility.Collapsed;
        star.VerticalAlignment = VerticalAlignment.Center;

        var row = new DockPanel { Margin = new Thickness(2, 3, 2, 3) };
        DockPanel.SetDock(icon, Dock.Left);
        DockPanel.SetDock(star, Dock.Right);
        row.Children.Add(icon);
        row.Children.Add(star);
        row.Children.Add(text);

        return new ListBoxItem
        {
            Content = row,
            Tag = c,
            ToolTip = string.IsNullOrWhiteSpace(c.Tooltip) ? c.Label : c.Tooltip,
            ContextMenu = FavoriteMenu(c.Key, () => RunSearch(SearchBox.Text)),
        };
    }

    /// <summary>
    /// Falls back to the first row when none is selected. The disabled "no match" row carries no
    /// PanelCommand tag, so Enter then does nothing.
    /// </summary>
    private void RunSearchSelection()
    {
        var item = (SearchResults.SelectedItem ?? (SearchResults.Items.Count > 0 ? SearchResults.Items[0] : null)) as ListBoxItem;
        if (item?.Tag is not PanelCommand command) return;
        // The box is cleared before running, so the tabs are visible again while the command
        // executes.
        SearchBox.Text = "";
        command.Run();
    }

    // ---------------------------------------------------------------- yêu thích & gần đây

    private void SavePrefs() => MarketSession.PrefsStore.Save(_prefs);

    /// <summary>
    /// Prefs report whether the recent list changed; only then is it saved and the pinned tab
    /// refreshed, at background priority so the command's own UI work goes first.
    /// </summary>
    private void Touch(string key)
    {
        if (!_prefs.Touch(key)) return;
        SavePrefs();
        Dispatcher.BeginInvoke(RefreshPinnedTab, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// The header is chosen from the favorite state when the menu is built. Menus are recreated on
    /// each rebuild, and the pinned-tab refresh rebuilds its own tiles. Clicking toggles, saves,
    /// refreshes the pinned tab, then runs the optional follow-up.
    /// </summary>
    private MenuItem FavoriteItem(string key, Action? after = null)
    {
        var favorite = _prefs.IsFavorite(key);
        var item = new MenuItem
        {
            Header = favorite ? HostText.L("Bỏ ghim khỏi Yêu thích") : HostText.L("Ghim vào Yêu thích"),
            Icon = FabDesign.Icon("\uE718", 12, "RI.Warning"),
        };
        item.Click += (_, _) =>
        {
            _prefs.ToggleFavorite(key);
            SavePrefs();
            RefreshPinnedTab();
            after?.Invoke();
        };
        return item;
    }

    private ContextMenu FavoriteMenu(string key, Action? after = null)
    {
        var menu = new ContextMenu();
        menu.Items.Add(FavoriteItem(key, after));
        return menu;
    }

    /// <summary>
    /// Creates the pinned tab and inserts it at index 0 only if FillPinnedTab produced content.
    /// Otherwise the field is reset to null, so an empty pinned tab is never shown.
    /// </summary>
    private void AddPinnedTab()
    {
        _pinnedTab = new TabItem { Header = "★", ToolTip = HostText.L("Yêu thích và lệnh dùng gần đây") };
        FillPinnedTab();
        if (_pinnedTab.Content != null)
        {
            ModuleTabs.Items.Insert(0, _pinnedTab);
            return;
        }
        _pinnedTab = null;
    }

    /// <summary>
    /// When no pinned tab exists, one is created only if there are favorites or recent keys and at
    /// least one registered command. It becomes selected when the tab control had no selection.
    /// When one exists, it is refilled and removed once it has nothing left to show.
    /// </summary>
    private void RefreshPinnedTab()
    {
        if (_pinnedTab == null)
        {
            if (_prefs.Favorites.Count + _prefs.Recent.Count == 0 || _commands.Count == 0) return;
            // Captured before insertion, because inserting the tab can change the selected index.
            var nothingSelected = ModuleTabs.SelectedIndex < 0;
            AddPinnedTab();
            if (nothingSelected && _pinnedTab != null)
                ModuleTabs.SelectedItem = _pinnedTab;
            return;
        }
        FillPinnedTab();
        if (_pinnedTab.Content != null) return;
        ModuleTabs.Items.Remove(_pinnedTab);
        _pinnedTab = null;
    }

    /// <summary>
    /// Fills the pinned tab with a favorites group and a recent group. Keys are looked up in
    /// _commands, so entries whose command is not registered in this build are skipped. Groups with
    /// no tiles are left out. Content becomes null when both are empty, which callers use to drop
    /// the tab. The group keys feed RememberExpansion so collapse state persists.
    /// </summary>
    private void FillPinnedTab()
    {
        if (_pinnedTab == null) return;
        var stack = new StackPanel { Margin = new Thickness(6) };

        void Group(string key, string title, IEnumerable<string> keys)
        {
            var wrap = new WrapPanel();
            foreach (var k in keys)
                if (_commands.TryGetValue(k, out var command))
                    wrap.Children.Add(CommandTile(command));
            if (wrap.Children.Count > 0)
                stack.Children.Add(CommandGroupBox(title, wrap, key));
        }

        Group("pin|favorites", HostText.L("Yêu thích"), _prefs.Favorites);
        Group("pin|recent", HostText.L("Gần đây"), _prefs.Recent);
        _pinnedTab.Content = stack.Children.Count != 0
            ? new ScrollViewer
            {
                Content = stack,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            }
            : null;
    }

    /// <summary>
    /// The tooltip is the label alone when the command tooltip is blank or equal to the label;
    /// otherwise the label and the tooltip on two lines.
    /// </summary>
    private Button CommandTile(PanelCommand c)
    {
        var button = TileButton(c.Label, c.Icon,
            string.IsNullOrWhiteSpace(c.Tooltip) || c.Tooltip == c.Label ? c.Label : c.Label + "\n" + c.Tooltip);
        button.Click += (_, _) => c.Run();
        button.ContextMenu = FavoriteMenu(c.Key);
        return button;
    }

    /// <summary>
    /// Every tile shares this shape: a 28-pixel image over a label in a StackPanel. MakeTile relies
    /// on the image being the panel's first child. In compact mode the label is dropped and the
    /// button is fixed at 40 by 40.
    /// </summary>
    private Button TileButton(string label, ImageSource? icon, string tooltip)
    {
        var image = new Image { Width = 28, Height = 28, Margin = new Thickness(0, 0, 0, _prefs.Compact ? 0 : 3), Source = icon };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(image);
        if (!_prefs.Compact)
            content.Children.Add(TileLabel(label));
        var button = new Button
        {
            Style = (Style)Resources["IconTile"],
            Content = content,
            ToolTip = tooltip,
        };
        if (_prefs.Compact)
        {
            button.Width = 40;
            button.Height = 40;
        }
        return button;
    }

    /// <summary>
    /// With LineHeight 13 and MaxHeight 27, two lines fit (26) and a third does not, so long labels
    /// wrap to at most two lines and are trimmed with an ellipsis; MaxWidth 62 forces wrapping.
    /// </summary>
    private static TextBlock TileLabel(string label) => new()
    {
        Text = label,
        FontSize = 10,
        TextAlignment = TextAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
        TextTrimming = TextTrimming.CharacterEllipsis,
        MaxWidth = 62,
        MaxHeight = 27,
        LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        LineHeight = 13,
    };

    /// <summary>
    /// IsExpanded is set from prefs before the handlers are attached, so restoring the state does
    /// not write it back. Each later expand or collapse saves immediately.
    /// </summary>
    private void RememberExpansion(Expander expander, string key)
    {
        expander.IsExpanded = !_prefs.IsCollapsed(key);
        expander.Expanded += (_, _) => { _prefs.SetCollapsed(key, false); SavePrefs(); };
        expander.Collapsed += (_, _) => { _prefs.SetCollapsed(key, true); SavePrefs(); };
    }

    // ---------------------------------------------------------------- API cho kiểm thử/điều khiển ngoài

    public void RebuildNow() => BuildTabs();

    /// <summary>
    /// These public members let tests or external code drive the panel without the mouse.
    /// </summary>
    public int TabCount => ModuleTabs.Items.Count;

    public void SelectTabIndex(int index) => ModuleTabs.SelectedIndex = index;

    /// <summary>
    /// Reports 0 when the selected tab's content is not a ScrollViewer.
    /// </summary>
    public double SelectedTabScrollable =>
        ((ModuleTabs.SelectedItem as TabItem)?.Content as ScrollViewer)?.ScrollableHeight ?? 0;

    public double SelectedTabScroll
    {
        // Returns -1 when the selected tab has no ScrollViewer, which tells it apart from a real
        // offset of 0. The setter does nothing in that case.
        get => ((ModuleTabs.SelectedItem as TabItem)?.Content as ScrollViewer)?.VerticalOffset ?? -1;
        set => ((ModuleTabs.SelectedItem as TabItem)?.Content as ScrollViewer)?.ScrollToVerticalOffset(value);
    }

    /// <summary>
    /// Setting Text raises TextChanged, which runs RunSearch before the list is read here. The "no
    /// match" row has no command tag and is filtered out, so no match gives an empty array.
    /// </summary>
    public string[] SearchCommands(string query)
    {
        SearchBox.Text = query;
        return SearchResults.Items.OfType<ListBoxItem>()
            .Select(i => i.Tag)
            .OfType<PanelCommand>()
            .Select(c => c.Key)
            .ToArray();
    }

    public double LastSearchMs => _lastSearchMs;

    public int CommandCount => _commands.Count;

    public void ToggleFavorite(string key)
    {
        _prefs.ToggleFavorite(key);
        SavePrefs();
        RefreshPinnedTab();
    }

    /// <summary>
    /// Lists favorite keys with a "fav:" prefix, then recent keys with "recent:". Only keys
    /// registered in this build are included, and the array is empty while no pinned tab exists.
    /// </summary>
    public string[] PinnedCommands => _pinnedTab == null
        ? Array.Empty<string>()
        : _prefs.Favorites.Where(_commands.ContainsKey).Select(k => "fav:" + k)
            .Concat(_prefs.Recent.Where(_commands.ContainsKey).Select(k => "recent:" + k))
            .ToArray();

    /// <summary>
    /// Checks membership as well, since the field and the tab control's items are only expected to
    /// agree.
    /// </summary>
    public bool HasPinnedTab => _pinnedTab != null && ModuleTabs.Items.Contains(_pinnedTab);

    /// <summary>
    /// Same effect as the compact button: save, refresh search texts, rebuild the tiles.
    /// </summary>
    public bool Compact
    {
        get => _prefs.Compact;
        set
        {
            _prefs.Compact = value;
            SavePrefs();
            ApplySearchTexts();
            BuildTabs();
        }
    }

    public void MarkUsed(string key) => Touch(key);

    // ---------------------------------------------------------------- tùy biến bố cục

    private LayoutTab? CurrentLayoutTab => (ModuleTabs.SelectedItem as TabItem)?.Tag as LayoutTab;

    /// <summary>
    /// Rename keeps the old name on cancel (null) and uses "Chung" for a blank entry. Delete goes
    /// through DeleteGroup and its checks.
    /// </summary>
    private ContextMenu BuildGroupMenu(LayoutGroup group)
    {
        var menu = new ContextMenu();
        var rename = new MenuItem
        {
            Header = HostText.L("Đổi tên nhóm"),
            Icon = FabDesign.Icon("\uE8AC", 12, "RI.TextMuted"),
        };
        rename.Click += (_, _) =>
        {
            var name = InputDialog.Ask(null, HostText.L("Đổi tên nhóm"), HostText.L("Tên nhóm:"), group.Name);
            if (name == null) return;
            group.Name = string.IsNullOrWhiteSpace(name) ? "Chung" : name.Trim();
            SaveAndRebuild();
        };
        var delete = new MenuItem
        {
            Header = HostText.L("Xoá nhóm"),
            Icon = FabDesign.Icon("\uE74D", 12, "RI.Danger"),
        };
        delete.Click += (_, _) => DeleteGroup(group);
        menu.Items.Add(rename);
        menu.Items.Add(delete);
        return menu;
    }

    /// <summary>
    /// Outside edit mode the button is returned unchanged. In edit mode a small remove button is
    /// laid over its top-right corner in a one-cell Grid; clicking it removes the module from the
    /// layout and hides it.
    /// </summary>
    private FrameworkElement WithRemoveBadge(Button button, CachedModule module)
    {
        if (!_editMode) return button;
        var remove = FabDesign.Themed(FabDesign.Themed(new Button
        {
            Content = "✕",
            FontSize = 9,
            Width = 16,
            Height = 16,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 1, 4, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            BorderThickness = new Thickness(0),
            MinHeight = 0,
            Cursor = Cursors.Hand,
            ToolTip = HostText.L("Gỡ khỏi bảng JaldaTec"),
        }, Control.BackgroundProperty, "RI.DangerStrong"), Control.ForegroundProperty, "RI.OnAccent");
        remove.Click += (_, _) => RemoveModuleFromPanel(module.Name, module.ButtonName);
        var grid = new Grid();
        grid.Children.Add(button);
        grid.Children.Add(remove);
        return grid;
    }

    /// <summary>
    /// A drag starts only in edit mode with the left button held, and only once the pointer has
    /// moved past the system drag distance on either axis from _dragStart. The data carries the
    /// module name under the layout format; DoDragDrop returns when the drop ends.
    /// </summary>
    private void StartTileDrag(Button source, string moduleKey, MouseEventArgs e)
    {
        if (!_editMode || e.LeftButton != MouseButtonState.Pressed) return;
        var position = e.GetPosition(null);
        if (Math.Abs(position.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        var data = new DataObject();
        data.SetData("JaldaTec.Layout.Module", moduleKey);
        DragDrop.DoDragDrop(source, data, DragDropEffects.Move);
    }

    /// <summary>
    /// Modules dragged from the store are accepted as Copy even outside edit mode. Layout moves are
    /// accepted only in edit mode; anything else is refused.
    /// </summary>
    private void DropTarget_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent("JaldaTec.MarketModuleId"))
            e.Effects = DragDropEffects.Copy;
        else
            e.Effects = _editMode && e.Data.GetDataPresent("JaldaTec.Layout.Module") ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Handles drops on a group's tile area. Store drops are passed to HandleMarketDropAsync with
    /// the drop position. In edit mode, layout drops move the module key to the computed index in
    /// this group and save.
    /// </summary>
    private void Group_Drop(object sender, DragEventArgs e)
    {
        if (_layout == null || sender is not WrapPanel wrap || wrap.Tag is not LayoutGroup group) return;

        // Module kéo từ Cửa hàng sang.
        if (e.Data.GetDataPresent("JaldaTec.MarketModuleId"))
        {
            e.Handled = true;
            var moduleId = e.Data.GetData("JaldaTec.MarketModuleId") as string;
            _ = HandleMarketDropAsync(moduleId, group, DropIndex(wrap, e.GetPosition(wrap)));
            return;
        }

        if (!_editMode) return;
        var key = e.Data.GetData("JaldaTec.Layout.Module") as string;
        if (string.IsNullOrWhiteSpace(key)) return;
        e.Handled = true;

        var index = DropIndex(wrap, e.GetPosition(wrap));
        // When the key already sits earlier in this group, removing it shifts later slots left by
        // one. With [A, B, C], dragging A to index 2 (before C) gives 1 after the decrement, so
        // the result is [B, A, C].
        var oldIndex = group.Items.FindIndex(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));
        if (oldIndex >= 0 && oldIndex < index) index--;
        _layout.Remove(key);
        // Clamped after removal, so the index always lies between 0 and the shortened item count.
        index = Math.Max(0, Math.Min(index, group.Items.Count));
        group.Items.Insert(index, key);
        // Dropping a module that was hidden makes it visible again.
        _layout.Unhide(key);
        SaveAndRebuild();
    }

    /// <summary>
    /// Handles drops on a tab's header or empty area: the module is appended to the tab's first
    /// group. A "Chung" group is created first when the tab has none.
    /// </summary>
    private void DropOnTab(LayoutTab target, DragEventArgs e)
    {
        if (_layout == null) return;

        if (e.Data.GetDataPresent("JaldaTec.MarketModuleId"))
        {
            e.Handled = true;
            if (target.Groups.Count == 0)
                target.Groups.Add(new LayoutGroup { Name = "Chung" });
            var moduleId = e.Data.GetData("JaldaTec.MarketModuleId") as string;
            _ = HandleMarketDropAsync(moduleId, target.Groups[0], target.Groups[0].Items.Count);
            return;
        }

        if (!_editMode) return;
        var key = e.Data.GetData("JaldaTec.Layout.Module") as string;
        if (string.IsNullOrWhiteSpace(key)) return;
        e.Handled = true;
        if (target.Groups.Count == 0)
            target.Groups.Add(new LayoutGroup { Name = "Chung" });
        _layout.Remove(key);
        target.Groups[0].Items.Add(key);
        _layout.Unhide(key);
        SaveAndRebuild();
        StatusText.Text = string.Format(HostText.L("Đã chuyển sang tab '{0}'."), target.Name);
    }

    /// <summary>
    /// Returns the slot of the first child whose bottom is below the point and whose horizontal
    /// middle is right of it; otherwise the child count, which means append. With 60-wide tiles at
    /// x 0 and 60 in one row, x 70 gives 1 (70 &lt; 90) and x 100 gives 2.
    /// </summary>
    private static int DropIndex(WrapPanel panel, Point point)
    {
        for (var i = 0; i < panel.Children.Count; i++)
        {
            if (panel.Children[i] is not FrameworkElement child) continue;
            var origin = child.TranslatePoint(new Point(0, 0), panel);
            if (point.Y < origin.Y + child.ActualHeight && point.X < origin.X + child.ActualWidth / 2)
                return i;
        }
        return panel.Children.Count;
    }

    /// <summary>
    /// Remove badges, group menus, empty drop areas and drop behavior exist only in edit mode, so
    /// toggling rebuilds all tabs. Each layout edit has already been saved, so leaving edit mode
    /// saves nothing extra.
    /// </summary>
    private void EditModeButton_Click(object sender, RoutedEventArgs e)
    {
        _editMode = !_editMode;
        EditToolbar.Visibility = _editMode ? Visibility.Visible : Visibility.Collapsed;
        EditModeButton.Content = _editMode ? IconText("\uE73E", HostText.L("Xong"), "RI.Warning") : IconText("\uE771", HostText.L("Tùy biến"), "RI.TextMuted");
        EditModeButton.SetResourceReference(Control.BackgroundProperty, _editMode ? "RI.WarningSoft" : "RI.Surface");
        BuildTabs();
        StatusText.Text = _editMode ? HostText.L("Chế độ tùy biến: kéo module để sắp xếp.") : HostText.L("Đã lưu bố cục.");
    }

    /// <summary>
    /// Cancel (null) does nothing and a blank name becomes the default. The new tab gets a "Chung"
    /// group so it has a drop area. After the rebuild, the tab items are new objects, so the tab is
    /// found again by Id to select it.
    /// </summary>
    private void AddTabButton_Click(object sender, RoutedEventArgs e)
    {
        if (_layout == null) return;
        var name = InputDialog.Ask(null, HostText.L("Tab mới"), HostText.L("Tên tab:"), HostText.L("Tab mới"));
        if (name == null) return;
        var tab = new LayoutTab { Name = string.IsNullOrWhiteSpace(name) ? HostText.L("Tab mới") : name.Trim() };
        tab.Groups.Add(new LayoutGroup { Name = "Chung" });
        _layout.Tabs.Add(tab);
        SaveAndRebuild();
        ModuleTabs.SelectedItem = ModuleTabs.Items.OfType<TabItem>().FirstOrDefault(x => (x.Tag as LayoutTab)?.Id == tab.Id);
        StatusText.Text = string.Format(HostText.L("Đã tạo tab '{0}'."), tab.Name);
    }

    /// <summary>
    /// For a module interface tab, the new name is stored as an override keyed by module name. A
    /// blank name, or one equal to the module's own title, removes the override. For layout tabs, a
    /// blank name becomes "Module". Pinned, development and empty-state tabs are refused.
    /// </summary>
    private void RenameTabButton_Click(object sender, RoutedEventArgs e)
    {
        if (_layout == null) return;

        // Tab giao diện riêng của module: tên đổi được lưu riêng trong bố cục.
        if ((ModuleTabs.SelectedItem as TabItem)?.Tag is PanelTabTag panelTag)
        {
            var current = _layout.PanelTitle(panelTag.Module.Name, panelTag.OriginalTitle);
            var newName = InputDialog.Ask(null, HostText.L("Đổi tên tab"), HostText.L("Tên tab:"), current);
            if (newName == null) return;
            if (string.IsNullOrWhiteSpace(newName) || newName.Trim() == panelTag.OriginalTitle)
                _layout.PanelTabNames.Remove(panelTag.Module.Name);
            else
                _layout.PanelTabNames[panelTag.Module.Name] = newName.Trim();
            SaveAndRebuild();
            StatusText.Text = HostText.L("Đã đổi tên tab.");
            return;
        }

        var tab = CurrentLayoutTab;
        if (tab == null)
        {
            StatusText.Text = HostText.L("Tab này do hệ thống dựng và không thể đổi.");
            return;
        }
        var name = InputDialog.Ask(null, HostText.L("Đổi tên tab"), HostText.L("Tên tab:"), tab.Name);
        if (name == null) return;
        tab.Name = string.IsNullOrWhiteSpace(name) ? "Module" : name.Trim();
        SaveAndRebuild();
        StatusText.Text = HostText.L("Đã đổi tên tab.");
    }

    /// <summary>
    /// Refuses tabs that are not layout tabs and the last remaining layout tab. After confirmation,
    /// the tab's modules move into a "Khác" group on the first remaining tab, matched case by the
    /// current culture or created when absent. Keys already in that group are not added twice.
    /// </summary>
    private void DeleteTabButton_Click(object sender, RoutedEventArgs e)
    {
        if (_layout == null) return;
        var tab = CurrentLayoutTab;
        if (tab == null)
        {
            StatusText.Text = HostText.L("Tab do module tự dựng không thể xoá.");
            return;
        }
        if (_layout.Tabs.Count <= 1)
        {
            StatusText.Text = HostText.L("Phải còn ít nhất một tab.");
            return;
        }

        var moved = tab.Groups.SelectMany(g => g.Items).ToList();
        var question = moved.Count == 0
            ? string.Format(HostText.L("Xoá tab '{0}'?"), tab.Name)
            : string.Format(HostText.L("Xoá tab '{0}'?\n{1} module sẽ chuyển sang tab đầu tiên."), tab.Name, moved.Count);
        if (FabDesign.Message(Window.GetWindow(this), question, HostText.L("Xoá tab"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        _layout.Tabs.Remove(tab);
        var first = _layout.Tabs[0];
        var other = first.Groups.FirstOrDefault(g => string.Equals(g.Name, "Khác", StringComparison.CurrentCultureIgnoreCase))
                    ?? new LayoutGroup { Name = "Khác" };
        if (!first.Groups.Contains(other))
            first.Groups.Add(other);
        foreach (var key in moved)
            if (!other.Items.Any(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase)))
                other.Items.Add(key);
        SaveAndRebuild();
        StatusText.Text = string.Format(HostText.L("Đã xoá tab '{0}'."), tab.Name);
    }

    /// <summary>
    /// A layout tab can only be selected after BuildTabs has made the layout, so no separate layout
    /// check is needed here.
    /// </summary>
    private void AddGroupButton_Click(object sender, RoutedEventArgs e)
    {
        var tab = CurrentLayoutTab;
        if (tab == null)
        {
            StatusText.Text = HostText.L("Chọn một tab bố cục trước.");
            return;
        }
        var name = InputDialog.Ask(null, HostText.L("Nhóm mới"), HostText.L("Tên nhóm:"), HostText.L("Nhóm mới"));
        if (name == null) return;
        tab.Groups.Add(new LayoutGroup { Name = string.IsNullOrWhiteSpace(name) ? HostText.L("Nhóm mới") : name.Trim() });
        SaveAndRebuild();
    }

    /// <summary>
    /// Each tab keeps at least one group. Confirmation is asked only when the group holds modules.
    /// The group is removed first, so Groups[0] is a remaining group, and its modules are appended
    /// there without duplicates.
    /// </summary>
    private void DeleteGroup(LayoutGroup group)
    {
        if (_layout == null) return;
        var tab = _layout.FindTabOf(group);
        if (tab == null) return;
        if (tab.Groups.Count <= 1)
        {
            StatusText.Text = HostText.L("Mỗi tab phải còn ít nhất một nhóm.");
            return;
        }
        if (group.Items.Count > 0 &&
            FabDesign.Message(Window.GetWindow(this),
                string.Format(HostText.L("Xoá nhóm '{0}'?\n{1} module sẽ chuyển sang nhóm đầu tiên."), group.Name, group.Items.Count),
                HostText.L("Xoá nhóm"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        tab.Groups.Remove(group);
        foreach (var key in group.Items)
            if (!tab.Groups[0].Items.Any(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase)))
                tab.Groups[0].Items.Add(key);
        SaveAndRebuild();
    }

    /// <summary>
    /// Deletes the stored layout and clears the field, then reloads, so BuildTabs creates a default
    /// layout when no stored one loads. Errors from deleting or reloading are caught and shown,
    /// since an async void handler cannot pass them to a caller.
    /// </summary>
    private async void ResetLayoutButton_Click(object sender, RoutedEventArgs e)
    {
        if (FabDesign.Message(Window.GetWindow(this), HostText.L("Bỏ bố cục đã sắp và quay về cách sắp của nhà phát hành?"),
                HostText.L("Về mặc định"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            MarketSession.Layout.Delete();
            _layout = null;
            await ReloadAsync();
            RaiseLayoutChanged();
            StatusText.Text = HostText.L("Đã về bố cục mặc định.");
        }
        catch (Exception ex)
        {
            JaldaTecLog.Error("Về bố cục mặc định lỗi.", ex);
            StatusText.Text = HostText.L("Lỗi: ") + ex.Message;
        }
    }

    /// <summary>
    /// Every layout edit ends here: save first, then rebuild so the tabs show the saved state, then
    /// notify listeners. Nothing happens while there is no layout.
    /// </summary>
    private void SaveAndRebuild()
    {
        if (_layout == null) return;
        MarketSession.Layout.Save(_layout);
        BuildTabs();
        RaiseLayoutChanged();
    }

    /// <summary>
    /// Case-insensitive match against every module key in the live layout.
    /// </summary>
    internal bool HasModule(string moduleName) =>
        _layout != null && _layout.AllModuleKeys.Any(k => string.Equals(k, moduleName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Prefers the loaded panel's layout. Otherwise it reads the stored layout, and a read failure
    /// answers false.
    /// </summary>
    internal static bool IsOnPanel(string moduleName)
    {
        var panel = Current;
        if (panel?._layout != null) return panel.HasModule(moduleName);
        try
        {
            var layout = MarketSession.Layout.Load();
            return layout != null && layout.AllModuleKeys.Any(k => string.Equals(k, moduleName, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the key and also marks it hidden, which keeps its interface tab out as well
    /// (AddPanelModuleTabs skips hidden names). The status names the display name when given, else
    /// the module name.
    /// </summary>
    internal void RemoveModuleFromPanel(string moduleName, string? display)
    {
        if (_layout == null || string.IsNullOrWhiteSpace(moduleName)) return;
        _layout.Remove(moduleName);
        _layout.Hide(moduleName);
        SaveAndRebuild();
        StatusText.Text = string.Format(HostText.L("Đã gỡ '{0}' khỏi bảng — thêm lại trong Cửa hàng."), FirstNonEmpty(display, moduleName));
    }

    /// <summary>
    /// With a loaded panel this goes through its own path. Otherwise it edits, saves and announces
    /// the stored layout. It returns false when nothing is stored or on failure, and logs only the
    /// failure.
    /// </summary>
    internal static bool RemoveFromPanel(string moduleName, string? display)
    {
        var panel = Current;
        if (panel?._layout != null)
        {
            panel.RemoveModuleFromPanel(moduleName, display);
            return true;
        }
        try
        {
            var layout = MarketSession.Layout.Load();
            if (layout == null) return false;
            layout.Remove(moduleName);
            layout.Hide(moduleName);
            MarketSession.Layout.Save(layout);
            RaiseLayoutChanged();
            return true;
        }
        catch (Exception ex)
        {
            JaldaTecLog.Warn("Không gỡ được module khỏi bố cục: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// With a loaded panel the work is done there. Otherwise the stored layout, or a default built
    /// from freshly refreshed modules, gets the module in its first tab and is saved. Lookup
    /// failures propagate to the caller. The result is the name of the tab that received the
    /// module.
    /// </summary>
    internal static async Task<string> AddToPanelAsync(string moduleId)
    {
        var panel = Current;
        if (panel != null) return await panel.AddModuleAsync(moduleId);

        // Bảng chưa mở: sửa thẳng bố cục đã lưu.
        var item = await FindMarketItemAsync(moduleId);
        var layout = MarketSession.Layout.Load() ?? LayoutStore.BuildDefault(TileInfos(await RunnableModulesAsync()));
        var tabName = Place(layout, item.Name, null);
        MarketSession.Layout.Save(layout);
        RaiseLayoutChanged();
        return tabName;
    }

    /// <summary>
    /// Opens the panel only when it is not already visible; failures are logged.
    /// </summary>
    internal static void ShowPanel()
    {
        try
        {
            if (!global::Rhino.UI.Panels.IsPanelVisible(PanelId))
                global::Rhino.UI.Panels.OpenPanel(PanelId);
        }
        catch (Exception ex)
        {
            JaldaTecLog.Warn("Không mở được bảng JaldaTec: " + ex.Message);
        }
    }

    /// <summary>
    /// Modules are refreshed first, so a default layout built here already includes the new module.
    /// The currently selected layout tab is preferred as the destination.
    /// </summary>
    private async Task<string> AddModuleAsync(string moduleId)
    {
        var item = await FindMarketItemAsync(moduleId);
        _modules = await RunnableModulesAsync();
        _layout ??= MarketSession.Layout.Load() ?? LayoutStore.BuildDefault(TileInfos());
        var tabName = Place(_layout, item.Name, CurrentLayoutTab);
        SaveAndRebuild();
        StatusText.Text = string.Format(HostText.L("Đã thêm '{0}' vào bảng JaldaTec."), item.Name);
        return tabName;
    }

    /// <summary>
    /// Matches the store item by id without regard to case and throws when no item matches, so
    /// callers get either an item or an exception.
    /// </summary>
    private static async Task<MarketItem> FindMarketItemAsync(string moduleId)
    {
        var market = await MarketSession.Client.GetMarketAsync();
        return market.FirstOrDefault(x => string.Equals(x.Id, moduleId, StringComparison.OrdinalIgnoreCase))
               ?? throw new InvalidOperationException(HostText.L("Không tìm thấy module trên Cửa hàng."));
    }

    /// <summary>
    /// Same expiry filter as ReloadAsync, so both paths see the same set of runnable modules.
    /// </summary>
    private static async Task<IReadOnlyList<CachedModule>> RunnableModulesAsync() =>
        (await MarketSession.RefreshModulesAsync()).Where(x => !x.IsExpired).ToList();

    /// <summary>
    /// Removes any existing placement and the hidden mark, then appends the module to the first
    /// group of the preferred tab or the first tab. A "Công cụ" tab and a "Chung" group are created
    /// when missing. Returns the tab name.
    /// </summary>
    private static string Place(PanelLayout layout, string moduleName, LayoutTab? preferred)
    {
        layout.Remove(moduleName);
        layout.Unhide(moduleName);
        var tab = preferred ?? layout.Tabs.FirstOrDefault() ?? new LayoutTab { Name = "Công cụ" };
        if (!layout.Tabs.Contains(tab))
            layout.Tabs.Add(tab);
        if (tab.Groups.Count == 0)
            tab.Groups.Add(new LayoutGroup { Name = "Chung" });
        tab.Groups[0].Items.Add(moduleName);
        return tab.Name;
    }

    /// <summary>
    /// Unlicensed paid modules only prompt to open the store and stop. Unlicensed free modules are
    /// claimed first. Then modules are refreshed and the module is inserted at the drop index in
    /// the target group. Lookup and claim failures are shown in the status line.
    /// </summary>
    private async Task HandleMarketDropAsync(string? moduleId, LayoutGroup target, int index)
    {
        if (string.IsNullOrWhiteSpace(moduleId)) return;

        MarketItem item;
        try
        {
            item = await FindMarketItemAsync(moduleId);
        }
        catch (Exception ex)
        {
            StatusText.Text = HostText.L("Không đọc được thông tin module: ") + ex.Message;
            return;
        }

        var claimed = false;
        if (!item.Licensed)
        {
            if (!item.IsFree)
            {
                var tiers = MarketItemText.DescribeTiers(item);
                var question = item.Expired
                    ? string.Format(HostText.L("Quyền dùng '{0}' đã hết hạn.\n\nCác gói đang bán: {1}\n\nMở Cửa hàng để gia hạn?"), item.Name, tiers)
                    : string.Format(HostText.L("'{0}' là module có bản quyền, cần mua trước khi dùng.\n\nCác gói đang bán: {1}\n\nMở Cửa hàng ngay?"), item.Name, tiers);
                if (FabDesign.Message(Window.GetWindow(this), question, HostText.L("Cần bản quyền"), MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    MarketWindow.ShowSingleton();
                StatusText.Text = string.Format(HostText.L("'{0}' chưa có bản quyền."), item.Name);
                return;
            }

            // Module miễn phí: nhận quyền dùng ngay khi thả vào bảng.
            try
            {
                StatusText.Text = string.Format(HostText.L("Đang nhận '{0}'…"), item.Name);
                await MarketSession.Client.ClaimFreeAsync(item.Id, JaldaTecConfig.BuyerEmail);
                claimed = true;
            }
            catch (Exception ex)
            {
                StatusText.Text = HostText.L("Không nhận được module: ") + ex.Message;
                return;
            }
        }

        _modules = await RunnableModulesAsync();
        // The lookup and claim awaits can span a rebuild. BuildTabs assigns a freshly loaded
        // layout object, so the target group is matched by reference or by Id.
        _layout ??= MarketSession.Layout.Load() ?? LayoutStore.BuildDefault(TileInfos());

        var group = _layout.Tabs.SelectMany(t => t.Groups).FirstOrDefault(g => ReferenceEquals(g, target) || g.Id == target.Id);
        // If the group no longer exists, the module is placed in the current tab instead of being
        // lost.
        if (group == null)
        {
            Place(_layout, item.Name, CurrentLayoutTab);
        }
        else
        {
            var oldIndex = group.Items.FindIndex(x => string.Equals(x, item.Name, StringComparison.OrdinalIgnoreCase));
            // Same shift correction as Group_Drop, applied when the module is already earlier in
            // this group.
            if (oldIndex >= 0 && oldIndex < index) index--;
            _layout.Remove(item.Name);
            _layout.Unhide(item.Name);
            index = Math.Max(0, Math.Min(index, group.Items.Count));
            group.Items.Insert(index, item.Name);
        }
        SaveAndRebuild();
        StatusText.Text = string.Format(HostText.L("Đã thêm '{0}' vào bảng JaldaTec."), item.Name);
        // The store window is refreshed only after a claim, since only then has the license state
        // changed.
        if (claimed)
            MarketWindow.ReloadIfOpen();
    }

    /// <summary>
    /// Exceptions from listeners are logged instead of rethrown, so a failing listener cannot break
    /// the save that preceded it. Handlers after the failing one in the invocation list do not run.
    /// </summary>
    private static void RaiseLayoutChanged()
    {
        try
        {
            LayoutChanged?.Invoke();
        }
        catch (Exception ex)
        {
            JaldaTecLog.Warn("Bảng JaldaTec: xử lý đổi bố cục lỗi: " + ex.Message);
        }
    }

    // ---------------------------------------------------------------- module phát triển

    private void AddDevModuleTabs()
    {
        // Builds one tab per development module. With a command set, shown commands are grouped by
        // trimmed group name; without one, the whole tool becomes a single tile. Tools that also
        // provide an interface get a second tab holding it. A failure in one module is logged and
        // the loop continues with the next.
        foreach (var (name, tool) in ModuleCommands.DevModules)
        {
            try
            {
                var commandSet = ModuleLoader.CommandsOf(tool, MarketSession.Context);
                var stack = new StackPanel { Margin = new Thickness(6) };
                if (commandSet != null)
                {
                    // Commands the catalog marks hidden are dropped before grouping.
                    foreach (var group in commandSet.Commands.Where(Shown).GroupBy(c => (c.Group ?? "").Trim()))
                    {
                        var wrap = new WrapPanel();
                        foreach (var command in group)
                        {
                            var commandName = ModuleCommands.NameOf(command);
                            var id = command.Id;
                            // A blank label falls back to the command id.
                            var label = string.IsNullOrWhiteSpace(command.Label) ? command.Id : command.Label;
                            wrap.Children.Add(DevTile(name, commandName, id, label, command.Tooltip, command.IconPng, () =>
                            {
                                // Named commands run through the "_RIRun" script without echo.
                                // Unnamed ones run directly only when the tool is a multi-command
                                // module; otherwise the click does nothing.
                                if (commandName != null)
                                {
                                    RhinoApp.RunScript("_RIRun " + commandName, false);
                                    return;
                                }
                                if (tool is IMultiCommandModule multi)
                                    ModuleLoader.RunLoadedCommand(multi, id, MarketSession.Context);
                            }));
                        }
                        // An unnamed group (empty key) takes the module name as its title. The
                        // expansion key includes module and group, so collapse state is stored per
                        // group.
                        stack.Children.Add(CommandGroupBox(group.Key.Length > 0 ? group.Key : name, wrap, "dev|" + name + "|" + group.Key));
                    }
                }
                else
                {
                    var commandName = ModuleLoader.CommandNameOf(tool);
                    var wrap = new WrapPanel();
                    // The name goes to the tile only if it is a valid command name; the click then
                    // runs it by script, otherwise it runs the loaded tool directly.
                    wrap.Children.Add(DevTile(name, ModuleCommands.IsCommandName(commandName) ? commandName : null, "", name, "", null, () =>
                    {
                        if (ModuleCommands.IsCommandName(commandName))
                        {
                            RhinoApp.RunScript("_RIRun " + commandName, false);
                            return;
                        }
                        ModuleLoader.RunLoadedTool(tool, MarketSession.Context);
                    }));
                    stack.Children.Add(CommandGroupBox(name, wrap, "dev|" + name));
                }

                // The command set's tab name is used when present, otherwise the module name.
                var tabName = commandSet != null && !string.IsNullOrWhiteSpace(commandSet.TabName) ? commandSet.TabName : name;
                ModuleTabs.Items.Add(new TabItem
                {
                    Header = "⚙ " + tabName,
                    ToolTip = string.Format(HostText.L("Module phát triển ({0}): {1}"), "JALDATEC_DEV_MODULES", name),
                    Content = new ScrollViewer
                    {
                        Content = stack,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    },
                });

                if (tool is not IPanelModule panelModule) continue;
                if (!DevPanels.TryGetValue(tool, out var panel))
                {
                    // The interface is created once per tool and cached. A tool that returns no
                    // FrameworkElement gets no interface tab, but its command tab has already been
                    // added.
                    if (panelModule.CreatePanel(MarketSession.Context) is not FrameworkElement created) continue;
                    DevPanels[tool] = panel = created;
                }
                // Giao diện được giữ lại giữa các lần dựng: tách khỏi cha cũ trước.
                if (panel.Parent is ContentControl host)
                    host.Content = null;
                else if (panel.Parent is Panel owner)
                    owner.Children.Remove(panel);
                // The header uses the module's own panel tab name, falling back to the command
                // tab's name.
                ModuleTabs.Items.Add(new TabItem
                {
                    Header = "⚙ " + FirstNonEmpty(panelModule.PanelTabName, tabName),
                    Content = panel,
                });
            }
            catch (Exception ex)
            {
                JaldaTecLog.Warn("Dựng tab của module phát triển '" + name + "' lỗi: " + ex.Message);
            }
        }
    }

    private static StackPanel IconText(string glyph, string text, string iconBrush)
    {
        var icon = FabDesign.Icon(glyph, 13, iconBrush);
        icon.Margin = new Thickness(0, 0, 6, 0);
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(icon);
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// The icon comes from the command's PNG bytes or else the module's default icon. The tooltip
    /// adds the command name (or id) and any tooltip text under the label. The tile is registered
    /// for search and favorites, and clicking runs the registered command, so both paths behave
    /// alike.
    /// </summary>
    private Button DevTile(string module, string? commandName, string commandId, string label, string? tooltip, byte[]? icon, Action run)
    {
        var image = ModuleIconLoader.FromPng(icon) ?? ModuleIcons.Get(module);
        var button = TileButton(label, image,
            label + "\n" + (commandName ?? commandId) + (string.IsNullOrWhiteSpace(tooltip) ? "" : "\n" + tooltip));
        var command = Register(commandName, module, commandId, label, tooltip, image, run);
        button.Click += (_, _) => command.Run();
        button.ContextMenu = FavoriteMenu(command.Key);
        return button;
    }

    /// <summary>
    /// Same frame as BuildGroupBox but keyed by a plain string and without edit menus; used for
    /// pinned and development groups.
    /// </summary>
    private Border CommandGroupBox(string title, WrapPanel wrap, string key)
    {
        var expander = FabDesign.Themed(new Expander
        {
            Header = title,
            Content = wrap,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
        }, Control.ForegroundProperty, "RI.AccentText");
        RememberExpansion(expander, key);
        var border = new Border
        {
            Margin = new Thickness(2, 2, 2, 6),
            Padding = new Thickness(6, 4, 6, 6),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = expander,
        };
        return FabDesign.Themed(FabDesign.Themed(border, Border.BackgroundProperty, "RI.Surface"), Border.BorderBrushProperty, "RI.Border");
    }

    // ---------------------------------------------------------------- tab giao diện riêng của module

    private void AddPanelModuleTabs()
    {
        // Adds one tab per visible module that has an interface. If the client has already built
        // the panel, it is shown at once; a built result of null means the module has none.
        // Otherwise only the cached description is read, and the tab gets a placeholder and stays
        // pending until it is selected or warmed up.
        foreach (var module in _modules)
        {
            if (_layout?.IsHidden(module.Name) ?? false) continue;

            string? tabName;
            if (MarketSession.Client.TryPanelBuilt(module, out var built))
            {
                // A built result of null means the client knows this module has no interface, so
                // no tab is made.
                if (built == null) continue;
                tabName = built.TabName;
            }
            else
            {
                // Chưa dựng: chỉ đọc mô tả, nội dung dựng khi người dùng mở tab.
                var description = Describe(module);
                if (description == null || !description.HasPanel) continue;
                tabName = description.PanelTabName;
            }

            var original = FirstNonEmpty(tabName, module.ButtonName, module.Name);
            // A rename stored in the layout overrides the module's own title.
            var title = _layout?.PanelTitle(module.Name, original) ?? original;
            var tab = new TabItem
            {
                Header = title,
                Tag = new PanelTabTag { Module = module, OriginalTitle = original, Pending = built == null },
            };
            if (built != null)
            {
                var content = PanelContent(module, built);
                // A built interface that is not usable is skipped entirely instead of leaving an
                // empty tab.
                if (content == null) continue;
                tab.Content = content;
            }
            else
            {
                tab.Content = FabDesign.Themed(new TextBlock
                {
                    Text = HostText.L("Đang chuẩn bị giao diện…"),
                    Margin = new Thickness(14),
                    TextWrapping = TextWrapping.Wrap,
                }, TextBlock.ForegroundProperty, "RI.TextSubtle");
            }
            ModuleTabs.Items.Add(tab);
        }
    }

    /// <summary>
    /// An error string from the panel is shown in place of the interface. Content that is not a
    /// FrameworkElement is logged and yields null. Otherwise the element is detached from any
    /// earlier parent, because it may be reused across rebuilds and a WPF element can only have one
    /// parent.
    /// </summary>
    private static FrameworkElement? PanelContent(CachedModule module, ModuleLoader.ModulePanel panel)
    {
        if (!string.IsNullOrEmpty(panel.Error))
            return FabDesign.Themed(new TextBlock
            {
                Text = panel.Error,
                Margin = new Thickness(14),
                TextWrapping = TextWrapping.Wrap,
            }, TextBlock.ForegroundProperty, "RI.Danger");

        if (panel.Content is not FrameworkElement content)
        {
            JaldaTecLog.Warn($"Module '{module.Name}' trả về giao diện không phải FrameworkElement " +
                           $"({panel.Content?.GetType().FullName ?? "null"}) — bỏ qua tab.");
            return null;
        }
        if (content.Parent is ContentControl host)
            host.Content = null;
        else if (content.Parent is Panel owner)
            owner.Children.Remove(content);
        return content;
    }

    /// <summary>
    /// Building is queued at Background priority, so the tab switch renders before the module's
    /// interface is built.
    /// </summary>
    private void ModuleTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged nổi bọt từ các danh sách bên trong tab: chỉ xử lý của chính TabControl.
        if (!ReferenceEquals(e.OriginalSource, ModuleTabs)) return;
        if ((ModuleTabs.SelectedItem as TabItem)?.Tag is not PanelTabTag tag || !tag.Pending) return;
        Dispatcher.BeginInvoke(() => FillPanelTab(tag), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Called after a module warms up. It builds the interface only if that module's pending tab is
    /// the one currently selected; unselected tabs wait for selection.
    /// </summary>
    private void FillPendingPanelTab(CachedModule module)
    {
        if ((ModuleTabs.SelectedItem as TabItem)?.Tag is PanelTabTag tag && tag.Pending && ReferenceEquals(tag.Module, module))
            FillPanelTab(tag);
    }

    /// <summary>
    /// The tab is found by its tag instance; if a rebuild has replaced it, nothing is done. Pending
    /// is cleared before building, so repeated calls do nothing. A null or unusable result shows a
    /// message pointing to the log.
    /// </summary>
    private void FillPanelTab(PanelTabTag tag)
    {
        if (!tag.Pending) return;
        var tab = ModuleTabs.Items.OfType<TabItem>().FirstOrDefault(t => ReferenceEquals(t.Tag, tag));
        if (tab == null) return;
        tag.Pending = false;
        using (Perf.Scope("host.paneltab"))
        {
            var panel = MarketSession.Client.InspectPanel(tag.Module, MarketSession.Context);
            var content = panel == null ? null : PanelContent(tag.Module, panel);
            tab.Content = content ?? FabDesign.Themed(new TextBlock
            {
                Text = HostText.L("Module này không dựng được giao diện tab. Chi tiết trong nhật ký."),
                Margin = new Thickness(14),
                TextWrapping = TextWrapping.Wrap,
            }, TextBlock.ForegroundProperty, "RI.Danger");
        }
    }

    // ---------------------------------------------------------------- ô module

    private Border BuildGroupBox(LayoutGroup group, WrapPanel wrap)
    {
        // Expansion state is keyed by group Id, so renaming a group keeps its state. The rename
        // and delete menu and the warning-colored border appear only in edit mode.
        var expander = FabDesign.Themed(new Expander
        {
            Header = HostText.LayoutName(group.Name),
            IsExpanded = true,
            Content = wrap,
            Tag = group,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            ToolTip = _editMode ? HostText.L("Chuột phải để đổi tên hoặc xoá nhóm") : HostText.LayoutName(group.Name),
        }, Control.ForegroundProperty, "RI.AccentText");
        RememberExpansion(expander, group.Id);
        if (_editMode)
            expander.ContextMenu = BuildGroupMenu(group);
        var border = new Border
        {
            Margin = new Thickness(2, 2, 2, 6),
            Padding = new Thickness(6, 4, 6, 6),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = expander,
        };
        return FabDesign.Themed(FabDesign.Themed(border, Border.BackgroundProperty, "RI.Surface"),
            Border.BorderBrushProperty, _editMode ? "RI.Warning" : "RI.Border");
    }

    /// <summary>
    /// Layout entries are keyed by module name, and placement comes from ProductPackages.Placement
    /// using the assembly name, tab name and group path.
    /// </summary>
    private List<ModuleTileInfo> TileInfos() => TileInfos(_modules);

    private static List<ModuleTileInfo> TileInfos(IEnumerable<CachedModule> modules) =>
        modules.Select(m =>
        {
            var (tabName, groupPath) = ProductPackages.Placement(m.AssemblyName, m.TabName, m.GroupPath);
            return new ModuleTileInfo { Key = m.Name, TabName = tabName, GroupPath = groupPath };
        }).ToList();

    /// <summary>
    /// Icon order: the command's PNG, else the module's default icon. When there is no command PNG
    /// and the module has an icon URL, the remote icon is loaded into the tile's image. The cast
    /// relies on TileButton putting the image first in a StackPanel. The entry joins _tiles for
    /// state updates. The search registration runs RunTile, so search and click share one path.
    /// </summary>
    private FrameworkElement MakeTile(CachedModule module, string commandId, string label, string? tooltip,
        ModuleDocumentScope documents, ModuleSelectionKind selection, ModuleModelRequirement model,
        byte[]? commandIcon = null, string? commandName = null, ModuleLoader.ModuleCommandSet? commandSet = null)
    {
        var icon = ModuleIconLoader.FromPng(commandIcon);
        var button = TileButton(label, icon ?? ModuleIcons.Get(module.Name), "");
        button.Tag = module;
        if (icon == null && !string.IsNullOrWhiteSpace(module.IconUrl) &&
            ((StackPanel)button.Content).Children[0] is Image image)
            ModuleIconLoader.LoadIntoAsync(image, module.IconUrl);

        var entry = new TileEntry
        {
            Button = button,
            Module = module,
            CommandId = commandId,
            CommandName = commandName,
            Documents = documents,
            RequiredSelection = selection,
            RequiredModel = model,
            BaseTooltip = BuildTooltip(module, label, tooltip),
        };
        _tiles.Add(entry);
        button.Click += (_, _) => RunTile(entry);
        button.PreviewMouseLeftButtonDown += (_, e) => _dragStart = e.GetPosition(null);
        button.PreviewMouseMove += (_, e) => StartTileDrag(button, module.Name, e);
        var command = Register(commandName, module.Name, commandId, label, tooltip, icon ?? ModuleIcons.Get(module.Name), () => RunTile(entry));
        button.ContextMenu = BuildTileMenu(module, commandSet, command.Key);
        return WithRemoveBadge(button, module);
    }

    /// <summary>
    /// Lines in order: label; tooltip only when non-blank and different from the label; version
    /// when set; expiry in local time as day/month/year when the module has one.
    /// </summary>
    private static string BuildTooltip(CachedModule module, string label, string? tooltip)
    {
        var lines = new List<string> { label };
        if (!string.IsNullOrWhiteSpace(tooltip) && tooltip != label)
            lines.Add(tooltip);
        if (!string.IsNullOrWhiteSpace(module.Version))
            lines.Add(HostText.L("Phiên bản ") + module.Version);
        if (module.ExpiresAt.HasValue)
            lines.Add(HostText.L("Hạn dùng: ") + module.ExpiresAt.Value.ToLocalTime().ToString("dd/MM/yyyy"));
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Results are cached per build, including null. Manifest-only descriptions queue the module
    /// once for background warm-up.
    /// </summary>
    private ModuleLoader.ModuleDescription? Describe(CachedModule module)
    {
        if (_described.TryGetValue(module, out var cached)) return cached;
        var description = MarketSession.Client.Describe(module, MarketSession.Context, HostText.Code, true);
        _described[module] = description;
        // Mô tả lấy từ manifest: nạp module ở nền để kiểm lại bộ lệnh thật.
        if (description?.FromManifest == true && !_warmPending.Contains(module))
            _warmPending.Add(module);
        return description;
    }

    /// <summary>
    /// A command is hidden only when it has a name and the catalog entry for that name is marked
    /// hidden; unnamed or uncatalogued commands are shown.
    /// </summary>
    private static bool Shown(ModuleCommand c)
    {
        var name = ModuleCommands.NameOf(c);
        if (name != null)
        {
            var info = CommandCatalog.Find(name);
            if (info != null) return !info.Hidden;
        }
        return true;
    }

    /// <summary>
    /// True only for at least two distinct non-empty trimmed group names. Groups "A", " A " and ""
    /// reduce to {"A"}, so the answer is false.
    /// </summary>
    private static bool HasCommandGroups(ModuleLoader.ModuleCommandSet? commandSet) =>
        commandSet?.Commands != null &&
        commandSet.Commands.Select(c => (c.Group ?? "").Trim()).Where(g => g.Length > 0).Distinct().Count() >= 2;

    /// <summary>
    /// Menu order: favorite toggle, separator, module info, remove, open log, then, when the module
    /// has command groups and a layout exists, a grouping toggle. The toggle uses the state
    /// captured when the menu was built; the rebuild after saving makes a fresh menu with the new
    /// state.
    /// </summary>
    private ContextMenu BuildTileMenu(CachedModule module, ModuleLoader.ModuleCommandSet? commandSet, string commandKey)
    {
        var menu = new ContextMenu();
        menu.Items.Add(FavoriteItem(commandKey));
        menu.Items.Add(new Separator());

        var info = new MenuItem
        {
            Header = HostText.L("Thông tin module"),
            Icon = FabDesign.Icon("\uE946", 12, "RI.TextMuted"),
        };
        info.Click += (_, _) => ShowModuleInfo(module);
        menu.Items.Add(info);

        var remove = new MenuItem
        {
            Header = HostText.L("Gỡ khỏi bảng JaldaTec"),
            Icon = FabDesign.Icon("\uE74D", 12, "RI.Danger"),
        };
        remove.Click += (_, _) => RemoveModuleFromPanel(module.Name, module.ButtonName);
        menu.Items.Add(remove);

        var log = new MenuItem
        {
            Header = HostText.L("Mở nhật ký"),
            Icon = FabDesign.Icon("\uE8FD", 12, "RI.TextMuted"),
        };
        log.Click += (_, _) => OpenPath(JaldaTecLog.LogFile);
        menu.Items.Add(log);

        if (HasCommandGroups(commandSet) && _layout != null)
        {
            var grouped = _layout.IsGroupedByCommand(module.Name);
            var toggle = new MenuItem
            {
                Header = HostText.L("Sắp theo nhóm gợi ý của module"),
                IsCheckable = true,
                IsChecked = grouped,
                ToolTip = HostText.L("Bật: nút gom thành cụm có tiêu đề (Trải phôi, Gập, Kiểm tra…). Tắt: xếp liền một khối."),
            };
            toggle.Click += (_, _) =>
            {
                _layout.SetGroupedByCommand(module.Name, !grouped);
                SaveAndRebuild();
            };
            menu.Items.Add(new Separator());
            menu.Items.Add(toggle);
        }
        return menu;
    }

    private void ShowModuleInfo(CachedModule module)
    {
        // Modules without an expiry show the permanent wording instead of a date.
        var expires = module.ExpiresAt.HasValue
            ? module.ExpiresAt.Value.ToLocalTime().ToString("dd/MM/yyyy")
            : HostText.L("vĩnh viễn");
        var text = module.Name + "\n\n"
                   + (string.IsNullOrWhiteSpace(module.Description) ? "" : module.Description + "\n\n")
                   + string.Format(HostText.L("Phiên bản: {0}\nHạn dùng : {1}\nTab      : {2}\nNhật ký  : {3}"),
                       FirstNonEmpty(module.Version, "?"),
                       expires,
                       FirstNonEmpty(module.TabName, HostText.L("(chưa đặt)")),
                       JaldaTecLog.LogFile);
        FabDesign.Message(Window.GetWindow(this), text, "JaldaTec — " + module.Name, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ---------------------------------------------------------------- dựng tab

    private static string TabKey(TabItem ti) =>
        ti.Tag is LayoutTab tab ? "t:" + tab.Id : "h:" + ti.Header?.ToString();

    // Nội dung chỉ cuộn được sau lần layout đầu tiên có chiều cao thật.
    private static void KeepScroll(ScrollViewer sv, double y)
    {
        // The handler stays attached across layout passes until the content reports a real height,
        // then detaches itself and scrolls once. Scrolling earlier would be clamped to zero.
        EventHandler? once = null;
        once = (_, _) =>
        {
            if (sv.ExtentHeight <= 0) return;
            sv.LayoutUpdated -= once;
            sv.ScrollToVerticalOffset(y);
        };
        sv.LayoutUpdated += once;
    }

    /// <summary>
    /// Rebuilds every tab from scratch: it saves the selection and scroll offsets, resets the
    /// per-build state, and builds layout tabs, module interface tabs, development tabs and the
    /// pinned tab. It then restores the selection and offsets, updates tile states and starts
    /// warm-up for manifest-only modules.
    /// </summary>
    private void BuildTabs()
    {
        using (Perf.Scope("host.buildtabs"))
        {
            // Giữ tab đang chọn và vị trí cuộn qua lần dựng lại.
            var selectedKey = ModuleTabs.SelectedItem is TabItem selected ? TabKey(selected) : "";
            // Offsets are captured before the items are cleared, keyed the same way they are
            // restored below.
            foreach (var ti in ModuleTabs.Items.OfType<TabItem>())
                if (ti.Content is ScrollViewer sv)
                    _scroll[TabKey(ti)] = sv.VerticalOffset;

            // All per-build collections are reset together. Bumping the generation makes any
            // running WarmUpAsync stop at its next check.
            _tiles.Clear();
            _commands.Clear();
            _pinnedTab = null;
            _warmPending.Clear();
            _described.Clear();
            _warmGeneration++;
            ModuleTabs.Items.Clear();

            // With neither modules nor development modules there is nothing to lay out, so a
            // single empty-state tab is shown and _layout keeps its previous value.
            if (_modules.Count == 0 && ModuleCommands.DevModules.Count == 0)
            {
                ModuleTabs.Items.Add(new TabItem
                {
                    Header = "JaldaTec",
                    Content = FabDesign.EmptyState("\uE719", HostText.L("Chưa có module nào"),
                        HostText.L("Mở Cửa hàng để xem, dùng thử và mua module — module đã mua hiện thành ô trên bảng này."),
                        FabDesign.PushButton(HostText.L("Mở Cửa hàng"), () => OpenMarketButton_Click(this, new RoutedEventArgs()),
                            FabDesign.ButtonKind.Primary, "\uE719", null)),
                });
                return;
            }

            // With no modules the layout is null and only development tabs appear. Otherwise the
            // stored layout is used, or a default built from the module list.
            _layout = _modules.Count != 0 ? MarketSession.Layout.Load() ?? LayoutStore.BuildDefault(TileInfos()) : null;
            // Saved only when Sync reports a change, so a plain rebuild does not write the layout.
            if (_layout != null && LayoutStore.Sync(_layout, TileInfos()))
                MarketSession.Layout.Save(_layout);

            var byName = _modules.ToDictionary(m => m.Name, m => m, StringComparer.OrdinalIgnoreCase);
            foreach (var tab in _layout?.Tabs ?? new List<LayoutTab>())
            {
                var stack = new StackPanel { Margin = new Thickness(6) };
                var hasGroups = false;
                foreach (var group in tab.Groups)
                {
                    var wrap = new WrapPanel
                    {
                        Tag = group,
                        AllowDrop = true,
                        MinHeight = _editMode ? 34 : 0,
                        Background = Brushes.Transparent,
                    };
                    wrap.DragOver += DropTarget_DragOver;
                    wrap.Drop += Group_Drop;
                    // Layout keys with no current module, such as an expired one, produce no tiles
                    // and are skipped silently.
                    foreach (var key in group.Items)
                        if (byName.TryGetValue(key, out var module))
                            foreach (var tile in BuildTilesFor(module))
                                wrap.Children.Add(tile);
                    // Empty groups are hidden in normal use but kept in edit mode, where the
                    // MinHeight of 34 gives them a drop area.
                    if (wrap.Children.Count != 0 || _editMode)
                    {
                        stack.Children.Add(BuildGroupBox(group, wrap));
                        hasGroups = true;
                    }
                }

                // A layout tab with nothing visible is left out, except in edit mode, where it
                // shows a hint instead.
                if (!hasGroups && !_editMode) continue;
                if (!hasGroups)
                    stack.Children.Add(FabDesign.Themed(new TextBlock
                    {
                        Text = HostText.L("Tab trống — bấm ＋ Nhóm, hoặc kéo module từ tab khác sang."),
                        Margin = new Thickness(10),
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap,
                    }, TextBlock.ForegroundProperty, "RI.TextSubtle"));

                var scroll = new ScrollViewer
                {
                    Content = stack,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Background = Brushes.Transparent,
                    AllowDrop = true,
                };
                scroll.DragOver += DropTarget_DragOver;
                // Both the scroll area and the tab header accept drops, so a module can be moved
                // onto a tab without opening it.
                scroll.Drop += (_, e) => DropOnTab(tab, e);
                var item = new TabItem
                {
                    Header = HostText.LayoutName(tab.Name),
                    Tag = tab,
                    Content = scroll,
                    AllowDrop = true,
                };
                item.DragOver += DropTarget_DragOver;
                item.Drop += (_, e) => DropOnTab(tab, e);
                ModuleTabs.Items.Add(item);
            }

            // Order matters: layout tabs first, then module interface tabs and development tabs.
            // The pinned tab is inserted at index 0 last, so it still leads.
            AddPanelModuleTabs();
            AddDevModuleTabs();
            AddPinnedTab();

            if (ModuleTabs.Items.Count == 0)
            {
                ModuleTabs.Items.Add(new TabItem
                {
                    Header = "JaldaTec",
                    Content = FabDesign.EmptyState("\uE71D", HostText.L("Bảng đang trống"),
                        HostText.L("Mở Cửa hàng để thêm lại module, hoặc bật Tùy biến rồi chọn ↺ Mặc định."),
                        FabDesign.PushButton(HostText.L("Mở Cửa hàng"), () => OpenMarketButton_Click(this, new RoutedEventArgs()),
                            FabDesign.ButtonKind.Primary, "\uE719", null)),
                });
            }

            // Layout tabs are keyed by Id, so selection survives renames. Other tabs are keyed by
            // header text, and the first tab is chosen when the old key is gone.
            var previous = ModuleTabs.Items.OfType<TabItem>().FirstOrDefault(x => TabKey(x) == selectedKey);
            if (ModuleTabs.Items.Count > 0)
                ModuleTabs.SelectedItem = previous ?? ModuleTabs.Items[0];
            // Only positive offsets are restored, so tabs at the top are left alone.
            foreach (var ti in ModuleTabs.Items.OfType<TabItem>())
                if (ti.Content is ScrollViewer sv && _scroll.TryGetValue(TabKey(ti), out var offset) && offset > 0)
                    KeepScroll(sv, offset);

            UpdateTileStates();
            // A copy is passed because the next build clears _warmPending while this warm-up may
            // still be running.
            _ = WarmUpAsync(_warmPending.ToList(), _warmGeneration);
        }
    }

    /// <summary>
    /// Nạp nền các module chỉ mới dựng từ manifest; nếu bộ lệnh thật khác manifest
    /// thì dựng lại bảng. Dừng khi bảng đã được dựng lại trong lúc chờ.
    /// </summary>
    private async Task WarmUpAsync(IReadOnlyList<CachedModule> modules, int generation)
    {
        // Preloads each module in turn and re-checks the generation after every await. The warm-up
        // call itself runs on the dispatcher at idle priority. Results are OR'd together, so the
        // panel is rebuilt once at the end if any module's real commands differ. Any exception
        // ends the loop and is logged.
        if (modules.Count == 0) return;
        var rebuild = false;
        try
        {
            foreach (var module in modules)
            {
                await MarketSession.Client.PreloadAsync(module);
                if (generation != _warmGeneration) return;
                await Dispatcher.InvokeAsync(() =>
                {
                    if (generation != _warmGeneration) return;
                    rebuild |= MarketSession.Client.WarmUp(module, MarketSession.Context, HostText.Code);
                    FillPendingPanelTab(module);
                }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                if (generation != _warmGeneration) return;
            }
            if (rebuild)
            {
                JaldaTecLog.Info("Bộ lệnh module khác manifest — dựng lại bảng JaldaTec.");
                BuildTabs();
            }
        }
        catch (Exception ex)
        {
            JaldaTecLog.Warn("Nạp nền module lỗi: " + ex.Message);
        }
    }

    /// <summary>
    /// Document scope, selection and model data are read once and then applied to every module
    /// tile. Blocked tiles are disabled and show the reason under their base tooltip.
    /// </summary>
    private void UpdateTileStates()
    {
        var active = MarketSession.Context.ActiveDocument;
        var selection = ModuleServices.Selection(MarketSession.Context);
        var model = ModuleServices.Model(MarketSession.Context);
        foreach (var tile in _tiles)
        {
            var reason = WhyBlocked(tile, active, selection, model);
            tile.Button.IsEnabled = reason == null;
            tile.Button.ToolTip = reason == null ? tile.BaseTooltip : tile.BaseTooltip + "\n\n⚠ " + reason;
        }
    }

    /// <summary>
    /// Checks run in order and the first failure wins. No document; wrong document kind; missing
    /// selection kind; missing closed planar curves; missing surfaces; unsaved document. A tile
    /// needing a selection shows only the selection reason even when the model also lacks curves.
    /// Null means runnable.
    /// </summary>
    private static string? WhyBlocked(TileEntry tile, ModuleDocumentScope active, ISelectionContext selection, IModelCapabilities model)
    {
        if (active == ModuleDocumentScope.None)
            return HostText.L("Chưa mở tài liệu nào.");
        if ((tile.Documents & active) == 0)
            return HostText.L("Chỉ chạy trong: ") + DocumentScopeMetadata.Display(tile.Documents);
        if (tile.RequiredSelection != ModuleSelectionKind.None && (selection.Kinds & tile.RequiredSelection) == 0)
            return HostText.L("Cần chọn trước: ") + SelectionKindMap.Display(tile.RequiredSelection);
        if ((tile.RequiredModel & ModuleModelRequirement.ClosedPlanarCurves) != 0 && !model.HasClosedPlanarCurves)
            return HostText.L("Tài liệu chưa có đường cong phẳng khép kín.");
        if ((tile.RequiredModel & ModuleModelRequirement.Surfaces) != 0 && !model.HasSurfaces)
            return HostText.L("Tài liệu chưa có mặt hoặc khối nào.");
        if ((tile.RequiredModel & ModuleModelRequirement.SavedDocument) != 0 && string.IsNullOrWhiteSpace(model.DocumentPath))
            return HostText.L("Hãy lưu tài liệu trước.");
        return null;
    }

    private void RunTile(TileEntry tile)
    {
        // On the first run, before the module is instantiated, the status is set and the
        // dispatcher is pumped at Background priority. Rendering has higher priority, so the
        // message appears before loading blocks the UI thread.
        if (!ModuleLoader.IsInstantiated(tile.Module.Sha256))
        {
            StatusText.Text = string.Format(HostText.L("Đang chuẩn bị {0}…"), FirstNonEmpty(tile.Module.ButtonName, tile.Module.Name));
            // Cho giao diện vẽ dòng trạng thái trước khi nạp module.
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { }));
        }
        try
        {
            // Named commands go through the "_RIRun" script and return at once. The finally block
            // still redraws and refreshes tile states.
            if (tile.CommandName != null)
            {
                RhinoApp.RunScript("_RIRun " + tile.CommandName, false);
                return;
            }
            // An empty command id runs the whole module; otherwise only that command of the
            // module.
            var result = string.IsNullOrEmpty(tile.CommandId)
                ? MarketSession.Client.RunFromCache(tile.Module, MarketSession.Context)
                : MarketSession.Client.RunCommandFromCache(tile.Module, tile.CommandId, MarketSession.Context);
            if (result == null) return;
            // A failure with a message goes to the command line and a warning dialog; a success
            // message goes to the command line only; a null result shows nothing.
            if (!result.Success && !string.IsNullOrWhiteSpace(result.Message))
            {
                RhinoApp.WriteLine("JaldaTec [" + tile.Module.Name + "]: " + result.Message);
                FabDesign.Message(Window.GetWindow(this), result.Message, "JaldaTec — " + tile.Module.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (!string.IsNullOrWhiteSpace(result.Message))
            {
                RhinoApp.WriteLine("JaldaTec [" + tile.Module.Name + "]: " + result.Message);
            }
        }
        catch (Exception ex)
        {
            JaldaTecLog.Error("Chạy module '" + tile.Module.Name + "' lỗi.", ex);
            FabDesign.Message(Window.GetWindow(this),
                string.Format(HostText.L("Không chạy được module này.\n\n{0}\n\nChi tiết trong nhật ký:\n{1}"), ex.Message, JaldaTecLog.LogFile),
                "JaldaTec", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Views are redrawn and states refreshed after every run path, including failures,
            // because the command may have changed the selection or the model.
            try { RhinoDoc.ActiveDoc?.Views.Redraw(); } catch { }
            UpdateTileStates();
        }
    }

    // ---------------------------------------------------------------- thanh công cụ

    private void RefreshButton_Click(object sender, RoutedEventArgs e) => _ = ReloadAsync();

    private void OpenMarketButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Errors opening the store are logged and shown in a dialog instead of escaping the
            // click handler.
            MarketWindow.ShowSingleton();
        }
        catch (Exception ex)
        {
            JaldaTecLog.Error("Mở cửa hàng lỗi.", ex);
            FabDesign.Message(Window.GetWindow(this), HostText.L("Không mở được cửa hàng: ") + ex.Message, "JaldaTec", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void TabOrientationButton_Click(object sender, RoutedEventArgs e)
    {
        // The change is applied before saving, so if saving fails it still holds for this session
        // and only the failure is logged.
        _verticalTabHeaders = !_verticalTabHeaders;
        ApplyTabHeaderOrientation();
        try
        {
            JaldaTecConfig.VerticalTabHeaders = _verticalTabHeaders;
        }
        catch (Exception ex)
        {
            JaldaTecLog.Warn("Lưu hướng chữ tab lỗi: " + ex.Message);
        }
    }

    private void ApplyTabHeaderOrientation()
    {
        var vertical = _verticalTabHeaders;
        // A -90 degree rotation stands the header text upright, with centered alignment, taller
        // padding and a 160 max width instead of 110.
        Resources["TabHeaderTransform"] = new RotateTransform(vertical ? -90 : 0);
        Resources["TabHeaderAlignment"] = vertical ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        Resources["TabHeaderPadding"] = vertical ? new Thickness(4, 8, 4, 8) : new Thickness(8, 6, 8, 6);
        Resources["TabHeaderMaxWidth"] = vertical ? 160d : 110d;
        TabOrientationButton.Content = vertical ? "A↕" : "A↔";
        TabOrientationButton.ToolTip = vertical
            ? HostText.L("Chữ tab đang đứng — bấm để chuyển sang nằm ngang")
            : HostText.L("Chữ tab đang nằm ngang — bấm để dựng đứng");
    }

    private async Task CheckUpdateAsync()
    {
        try
        {
            var update = await UpdateService.CheckAsync();
            // A null result means there is no update to announce. A mandatory update hides the
            // skip button, so the banner can only be acted on.
            if (update == null) return;
            _pendingUpdateVersion = update.Version;
            UpdateBannerText.Text = string.Format(HostText.L("Đã có JaldaTec v{0}"), update.Version)
                                    + (string.IsNullOrWhiteSpace(update.Notes) ? "" : " — " + update.Notes);
            UpdateSkipButton.Visibility = update.Mandatory ? Visibility.Collapsed : Visibility.Visible;
            UpdateBanner.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            JaldaTecLog.Warn("Kiểm tra cập nhật lỗi: " + ex.Message);
        }
    }

    private void UpdateNowButton_Click(object sender, RoutedEventArgs e)
    {
        // The banner is hidden after opening the update path.
        UpdateService.OpenPackageManager();
        UpdateBanner.Visibility = Visibility.Collapsed;
    }

    private void UpdateSkipButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Stores the version shown in the banner; the banner is hidden even when storing
            // fails.
            JaldaTecConfig.SkippedVersion = _pendingUpdateVersion;
        }
        catch (Exception ex)
        {
            JaldaTecLog.Warn("Không ghi được bản bỏ qua cập nhật: " + ex.Message);
        }
        UpdateBanner.Visibility = Visibility.Collapsed;
    }

    private static void OpenPath(string path)
    {
        try
        {
            // Shell execution opens the path with its associated program; failures are logged
            // only.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            JaldaTecLog.Warn("Không mở được '" + path + "': " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or an empty string. For
    /// (null, "  Foo ", "Bar") it returns "Foo".
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        return "";
    }
}
