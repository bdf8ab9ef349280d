using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JaldaTec.Fab.Ui;
using JaldaTec.Loader;
using JaldaTec.Market;

namespace JaldaTec.Host.Rhino;

/// <summary>
/// Cửa hàng JaldaTec: danh sách module trên chợ kèm tình trạng sở hữu và các gói bán.
/// Mỗi module: xem chi tiết (rồi dùng thử / mua), nhận module miễn phí, thêm vào hoặc gỡ
/// khỏi bảng JaldaTec; kéo một module thả vào bảng cũng được. Chỉ mở một cửa sổ.
/// </summary>
public sealed class MarketWindow : Window
{
    private const string DragFormat = "JaldaTec.MarketModuleId";
    private static MarketWindow? _instance;

    private readonly StackPanel _list = new() { Margin = new Thickness(10) };
    private readonly TextBlock _status;
    private MarketItem[] _items = Array.Empty<MarketItem>();
    private bool _loading;
    private bool _busy;
    private Point _dragStart;

    /// <summary>Mở cửa hàng, hoặc đưa cửa sổ đang mở lên trước.</summary>
    public static void ShowSingleton()
    {
        if (_instance != null)
        {
            _instance.BringToFront();
            return;
        }
        _instance = new MarketWindow();
        _instance.Show();
    }

    /// <summary>Tải lại danh sách nếu cửa hàng đang mở (vd sau khi bảng nhận một module miễn phí).</summary>
    public static void ReloadIfOpen() => _ = _instance?.ReloadAsync();

    private MarketWindow()
    {
        Title = HostText.L("JaldaTec — Cửa hàng");
        Width = 600;
        Height = 680;
        MinWidth = 420;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FabDesign.Attach(this);
        FabDesign.Themed(this, BackgroundProperty, "RI.SurfaceAlt");
        this.SetRhinoOwner();

        _status = FabDesign.Themed(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(10, 0, 0, 0),
        }, TextBlock.ForegroundProperty, "RI.TextMuted");
        var toolbar = new DockPanel { Margin = new Thickness(10, 10, 10, 0), LastChildFill = true };
        var refresh = FabDesign.PushButton(HostText.L("Làm mới"), () => _ = ReloadAsync(), FabDesign.ButtonKind.Secondary, "\uE72C", null);
        var seller = FabDesign.PushButton(HostText.L("Người bán"), OpenSeller, FabDesign.ButtonKind.Secondary, "\uE77B", null);
        seller.Margin = new Thickness(6, 0, 0, 0);
        DockPanel.SetDock(refresh, Dock.Left);
        DockPanel.SetDock(seller, Dock.Right);
        toolbar.Children.Add(refresh);
        toolbar.Children.Add(seller);
        toolbar.Children.Add(_status);

        var root = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);
        root.Children.Add(new ScrollViewer
        {
            Content = _list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });
        Content = root;

        ModulePanelControl.LayoutChanged += OnLayoutChanged;
        Loaded += (_, _) => _ = ReloadAsync();
        Closed += (_, _) =>
        {
            ModulePanelControl.LayoutChanged -= OnLayoutChanged;
            _instance = null;
        };
    }

    private void OnLayoutChanged() => Dispatcher.BeginInvoke(Render);

    private async Task ReloadAsync()
    {
        if (_loading) return;
        _loading = true;
        _status.Text = HostText.L("Đang tải cửa hàng…");
        try
        {
            _items = await MarketSession.Client.GetMarketAsync();
            try
            {
                // Tên nút, tab, icon, mô tả của module đã mua theo bản mới nhất trên chợ.
                MarketSession.Client.UpdateCachedMarketMetadata(_items);
            }
            catch (Exception ex)
            {
                JaldaTecLog.Warn("Cập nhật thông tin module trong cache lỗi: " + ex.Message);
            }
            Render();
            _status.Text = string.Format(HostText.L("{0} module"), _items.Length);
        }
        catch (Exception ex)
        {
            JaldaTecLog.Error("Tải cửa hàng lỗi.", ex);
            _status.Text = HostText.L("Lỗi: ") + ex.Message;
            FabDesign.Message(this, HostText.L("Không tải được cửa hàng: ") + ex.Message, "JaldaTec", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { _loading = false; }
    }

    private void Render()
    {
        _list.Children.Clear();
        if (_items.Length == 0)
        {
            _list.Children.Add(FabDesign.Caption(HostText.L("Cửa hàng chưa có module nào."), 12, false, "RI.TextMuted", true));
            return;
        }
        foreach (var item in _items)
            _list.Children.Add(Row(item));
    }

    private Border Row(MarketItem item)
    {
        var icon = new Image { Source = ModuleIcons.Get(item.Name), Width = 40, Height = 40, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top };
        if (!string.IsNullOrWhiteSpace(item.IconUrl))
            _ = ModuleIconLoader.LoadIntoAsync(icon, item.IconUrl);
        var text = new StackPanel();
        text.Children.Add(FabDesign.Caption(string.IsNullOrWhiteSpace(item.Name) ? item.ButtonName ?? "" : item.Name, 13.5, true, "RI.Text", false));
        if (!string.IsNullOrWhiteSpace(item.Description))
            text.Children.Add(FabDesign.Caption(item.Description, 11.5, false, "RI.TextMuted", true));
        text.Children.Add(FabDesign.Caption(MarketItemText.DescribeOwnership(item), 11.5, true,
            item.Licensed ? "RI.Success" : item.Expired ? "RI.Danger" : "RI.TextMuted", true));
        if (!item.IsFree)
            text.Children.Add(FabDesign.Caption(MarketItemText.DescribeTiers(item), 11, false, "RI.TextSubtle", true));

        // Kéo phần thông tin (không phải các nút) thả vào bảng JaldaTec để thêm module.
        var info = new DockPanel { Background = System.Windows.Media.Brushes.Transparent, Cursor = Cursors.SizeAll, ToolTip = HostText.L("Kéo vào bảng JaldaTec để thêm") };
        DockPanel.SetDock(icon, Dock.Left);
        info.Children.Add(icon);
        info.Children.Add(text);
        info.PreviewMouseLeftButtonDown += (_, e) => _dragStart = e.GetPosition(null);
        info.PreviewMouseMove += (_, e) => StartDrag(info, item, e);

        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(FabDesign.PushButton(HostText.L("Chi tiết"), () => Act(() => OpenDetailsAsync(item), HostText.L("Không mua / dùng thử được module.")), FabDesign.ButtonKind.Secondary, "\uE946", null));
        if (!item.Licensed && item.IsFree)
            buttons.Children.Add(FabDesign.PushButton(HostText.L("Nhận miễn phí"),
                () => Act(() => ClaimFreeAsync(item), HostText.L("Không nhận được module.")), FabDesign.ButtonKind.Primary, "\uE896", null));
        if (item.Licensed)
        {
            if (ModulePanelControl.IsOnPanel(item.Name))
                buttons.Children.Add(FabDesign.PushButton(HostText.L("Gỡ khỏi bảng"), () =>
                {
                    if (ModulePanelControl.RemoveFromPanel(item.Name, item.ButtonName))
                        _status.Text = string.Format(HostText.L("Đã gỡ '{0}' khỏi bảng."), item.Name);
                }, FabDesign.ButtonKind.Secondary, "\uE74D", null));
            else
                buttons.Children.Add(FabDesign.PushButton(HostText.L("Thêm vào bảng"),
                    () => Act(() => AddToPanelAsync(item), HostText.L("Không thêm được module vào bảng.")), FabDesign.ButtonKind.Primary, "\uE710", null));
        }
        foreach (var child in buttons.Children.OfType<FrameworkElement>())
            child.Margin = new Thickness(6, 0, 0, 0);

        var body = new StackPanel();
        body.Children.Add(info);
        body.Children.Add(buttons);
        var row = new Border
        {
            Child = body,
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 8),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
        };
        return FabDesign.Themed(FabDesign.Themed(row, Border.BackgroundProperty, "RI.Surface"), Border.BorderBrushProperty, "RI.Border");
    }

    private void StartDrag(FrameworkElement source, MarketItem item, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        var position = e.GetPosition(null);
        if (Math.Abs(position.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        DragDrop.DoDragDrop(source, new DataObject(DragFormat, item.Id), DragDropEffects.Copy);
    }

    /// <summary>Chạy một thao tác với chợ; lỗi thì ghi nhật ký và báo. Một thao tác một lúc.</summary>
    private async void Act(Func<Task> action, string failure)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            JaldaTecLog.Error(failure, ex);
            _status.Text = failure;
            FabDesign.Message(this, failure + "\n\n" + ex.Message, "JaldaTec", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { _busy = false; }
    }

    private async Task OpenDetailsAsync(MarketItem item)
    {
        var installed = MarketSession.Client.CachedRunnableModules()
            .FirstOrDefault(m => string.Equals(m.Name, item.Name, StringComparison.OrdinalIgnoreCase))?.Version ?? "";
        var tier = ModuleDetailWindow.Show(item, installed, this);
        if (tier == null) return;

        if (tier.IsTrial)
        {
            _status.Text = string.Format(HostText.L("Đang kích hoạt dùng thử '{0}'…"), item.Name);
            var message = await MarketSession.Client.ClaimTrialAsync(item.Id, JaldaTecConfig.BuyerEmail);
            FabDesign.Message(this, message, "JaldaTec — " + item.Name, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            var email = BuyerEmail();
            if (email == null) return;
            if (!await PaymentWindow.ShowForAsync(this, MarketSession.Client, item, tier, email, CancellationToken.None))
                return;
        }
        await AfterPurchaseAsync();
    }

    private async Task ClaimFreeAsync(MarketItem item)
    {
        _status.Text = string.Format(HostText.L("Đang nhận '{0}'…"), item.Name);
        await MarketSession.Client.ClaimFreeAsync(item.Id, JaldaTecConfig.BuyerEmail);
        await AfterPurchaseAsync();
    }

    private async Task AddToPanelAsync(MarketItem item)
    {
        var tab = await ModulePanelControl.AddToPanelAsync(item.Id);
        ModulePanelControl.ShowPanel();
        _status.Text = string.Format(HostText.L("Đã thêm '{0}' vào tab '{1}'."), item.Name, tab);
    }

    private async Task AfterPurchaseAsync()
    {
        MarketSession.NotifyModulesChanged();
        await ReloadAsync();
    }

    /// <summary>Email mua licence: hỏi một lần rồi lưu; null nếu khách không nhập.</summary>
    private string? BuyerEmail()
    {
        var email = JaldaTecConfig.BuyerEmail;
        if (!string.IsNullOrWhiteSpace(email)) return email;
        email = InputDialog.Ask(this, HostText.L("Email mua licence"),
            HostText.L("Email nhận licence (dùng để khôi phục quyền dùng khi đổi máy):"))?.Trim();
        if (string.IsNullOrWhiteSpace(email)) return null;
        JaldaTecConfig.BuyerEmail = email;
        return email;
    }

    private void OpenSeller()
    {
        try
        {
            new SellerWindow().Show();
        }
        catch (Exception ex)
        {
            JaldaTecLog.Error("Mở cửa sổ người bán lỗi.", ex);
            FabDesign.Message(this, HostText.L("Không mở được cửa sổ người bán: ") + ex.Message, "JaldaTec", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
