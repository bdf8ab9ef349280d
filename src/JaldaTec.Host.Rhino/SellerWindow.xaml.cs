/*
 * Runs a seller's account window against the market server: sign-in, registration, password
 * recovery and change, stopping or resuming sales of the seller's modules, a sales summary, and
 * payout details. Each button handler reads the input boxes or asks through InputDialog, calls
 * MarketSession.Client, and writes the server's reply or the exception message into StatusText.
 * The tabs are enabled only after a successful login, which then loads the modules, sales and
 * payout in turn. Selecting a module row decides which of the stop-selling and restore buttons can
 * be clicked.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using JaldaTec.Fab.Ui;
using JaldaTec.Loader;
using JaldaTec.Market;

namespace JaldaTec.Host.Rhino;

/// <summary>
/// Cua so nguoi ban: dang nhap, dang ky, quen/doi mat khau, quan ly tinh trang tung module,
/// xem doanh thu va tu dat thong tin nhan tien — tat ca goi REST toi may chu.
/// </summary>
public partial class SellerWindow : Window
{
    public SellerWindow()
    {
        InitializeComponent();
        // Styling and owner assignment come after InitializeComponent, so the elements declared in
        // XAML already exist.
        FabDesign.Attach(this);
        // Gan cua so chu la cua so Rhino.
        RhinoWindows.SetRhinoOwner(this);
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        string user = SellerIdBox.Text.Trim();
        string pass = PasswordBox.Password;
        if (user.Length == 0 || pass.Length == 0)
        {
            StatusText.Text = HostText.L("Nhập tài khoản và mật khẩu.");
            return;
        }
        // The button stays disabled while the request runs, so a double click cannot start a
        // second login; the finally block re-enables it on success and on failure.
        LoginButton.IsEnabled = false;
        StatusText.Text = HostText.L("Đang đăng nhập…");
        try
        {
            SellerSession session = await MarketSession.Client.SellerLoginAsync(user, pass);
            // Tabs are enabled only here, so a failed login leaves them as they were.
            Tabs.IsEnabled = true;
            SessionText.Text = string.Format(
                HostText.L("Đã đăng nhập: {0} ({1})  ·  chủ sàn hưởng {2}% mỗi đơn"),
                session.DisplayName,
                session.SellerId,
                session.OwnerSharePercent);
            // StatusText is cleared before the reloads, so any error message one of them writes
            // stays visible.
            StatusText.Text = "";
            await ReloadAllAsync();
        }
        catch (Exception ex)
        {
            JaldaTecLog.Warn("Đăng nhập người bán lỗi: " + ex.Message);
            StatusText.Text = ex.Message;
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    private async void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        string user = SellerIdBox.Text.Trim();
        string pass = PasswordBox.Password;
        if (user.Length == 0 || pass.Length == 0)
        {
            StatusText.Text = HostText.L("Điền tài khoản và mật khẩu muốn đăng ký, rồi bấm Đăng ký.");
            return;
        }
        // A cancelled or blank email ends registration quietly without calling the server; a
        // successful registration does not log the seller in.
        string email = InputDialog.Ask(this,
            HostText.L("Đăng ký người bán"),
            HostText.L("Email của bạn. Chủ sàn dùng nó để liên hệ, và đây cũng là đường lấy lại mật khẩu duy nhất."));
        if (string.IsNullOrWhiteSpace(email)) return;
        try
        {
            string message = await MarketSession.Client.SellerRegisterAsync(
                user, email, pass, "", "", "");
            StatusText.Text = message;
            FabDesign.Message(this, message, "JaldaTec", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private async void ForgotButton_Click(object sender, RoutedEventArgs e)
    {
        // The prompt is prefilled with the trimmed account box, and each later blank answer stops
        // the flow, leaving the server's reply to the request step in StatusText.
        string identifier = InputDialog.Ask(this,
            HostText.L("Quên mật khẩu"),
            HostText.L("Tài khoản hoặc email đã đăng ký. Máy chủ gửi mã đặt lại tới email đó."),
            SellerIdBox.Text.Trim());
        if (string.IsNullOrWhiteSpace(identifier)) return;
        try
        {
            StatusText.Text = await MarketSession.Client.ForgotPasswordAsync(identifier);
            string token = InputDialog.Ask(this, HostText.L("Đặt lại mật khẩu"),
                HostText.L("Mã nhận được trong email:"));
            if (string.IsNullOrWhiteSpace(token)) return;
            string password = InputDialog.Ask(this, HostText.L("Đặt lại mật khẩu"),
                HostText.L("Mật khẩu mới:"));
            if (string.IsNullOrWhiteSpace(password)) return;
            StatusText.Text = await MarketSession.Client.ResetPasswordAsync(token, password);
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private async void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        // Both prompts must be non-blank; the new password is not asked for twice.
        string current = InputDialog.Ask(this, HostText.L("Đổi mật khẩu"),
            HostText.L("Mật khẩu hiện tại:"));
        if (string.IsNullOrWhiteSpace(current)) return;
        string updated = InputDialog.Ask(this, HostText.L("Đổi mật khẩu"),
            HostText.L("Mật khẩu mới:"));
        if (string.IsNullOrWhiteSpace(updated)) return;
        try { StatusText.Text = await MarketSession.Client.ChangePasswordAsync(current, updated); }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    /// <summary>
    /// The loads run in sequence, and each catches its own errors, so one failure does not stop the
    /// next; if several fail, StatusText shows the last one's message.
    /// </summary>
    private async Task ReloadAllAsync()
    {
        await ReloadModulesAsync();
        await ReloadSalesAsync();
        await ReloadPayoutAsync();
    }

    private async Task ReloadModulesAsync()
    {
        try
        {
            SellerModule[] modules = await MarketSession.Client.GetSellerModulesAsync();
            // ReviewNote is taken from the newest version that has a non-blank note, with a
            // missing CreatedAt sorted as oldest; with no such version it is empty. Prices use N0,
            // so 1500000 shows with thousand separators of the current culture.
            ModuleList.ItemsSource = modules.Select(m => new SellerModuleRow
            {
                Name = m.Name,
                ModuleId = m.ModuleId,
                Version = m.Version,
                Status = m.Status,
                PriceYear = m.PriceYear.ToString("N0"),
                PricePerpetual = m.PricePerpetual.ToString("N0"),
                ReviewNote = m.Versions
                    .Where(v => !string.IsNullOrWhiteSpace(v.ReviewNote))
                    .OrderByDescending(v => v.CreatedAt ?? DateTime.MinValue)
                    .Select(v => v.ReviewNote)
                    .FirstOrDefault() ?? "",
            }).ToList();
            // The list now holds new row objects, so the button states are recomputed against the
            // fresh list.
            UpdateModuleActions();
        }
        catch (Exception ex) { StatusText.Text = HostText.L("Không tải được danh sách module: ") + ex.Message; }
    }

    private async Task ReloadSalesAsync()
    {
        try
        {
            SellerSales sales = await MarketSession.Client.GetSellerSalesAsync();
            // For example, 3 orders with totals 1500000, 1200000 and 300000 read as 3 orders,
            // customers paid 1,500,000, you receive 1,200,000, owner has not transferred 300,000,
            // with separators from the current culture.
            SalesSummaryText.Text = string.Format(
                HostText.L("{0} đơn  ·  khách trả {1:N0}đ  ·  bạn nhận {2:N0}đ  ·  chủ sàn chưa chuyển {3:N0}đ"),
                sales.TotalSales,
                sales.TotalAmountVnd,
                sales.TotalSellerCutVnd,
                sales.UnsettledVnd);
            // Newest sale first; the sale time is converted to local time before only the date is
            // shown.
            SalesList.ItemsSource = sales.Sales.OrderByDescending(s => s.SoldAt).Select(s => new
            {
                Date = s.SoldAt.ToLocalTime().ToString("dd/MM/yyyy"),
                ModuleName = s.ModuleName,
                TierText = s.TierText,
                Amount = s.AmountVnd.ToString("N0"),
                Mine = s.SellerCutVnd.ToString("N0"),
                Settled = s.SettledText,
            }).ToList();
        }
        catch (Exception ex) { StatusText.Text = HostText.L("Không tải được doanh thu: ") + ex.Message; }
    }

    private async Task ReloadPayoutAsync()
    {
        try
        {
            SellerPayout payout = await MarketSession.Client.GetPayoutAsync();
            PayoutBox.Text = payout.PayoutInfo;
            // A non-blank PayoutSchedule from the server replaces the default sentence that is
            // built from PayoutDay.
            PayoutInfoText.Text =
                string.Format(HostText.L("Chủ sàn hưởng {0}% mỗi đơn.  Đang nợ bạn {1:N0}đ.\n"), payout.OwnerSharePercent, payout.UnsettledVnd) +
                (string.IsNullOrWhiteSpace(payout.PayoutSchedule)
                    ? string.Format(HostText.L("Chuyển tiền vào ngày {0} hằng tháng."), payout.PayoutDay)
                    : payout.PayoutSchedule);
        }
        catch (Exception ex) { StatusText.Text = HostText.L("Không tải được thông tin nhận tiền: ") + ex.Message; }
    }

    private async void ReloadModules_Click(object sender, RoutedEventArgs e)
        => await ReloadModulesAsync();

    // --- Quan ly tinh trang module: ngung ban / ban lai -----------------------------
    // Tinh trang do may chu tra ve; "Đã ngừng bán" la ten hien thi cua DISCONTINUED.
    private const string DiscontinuedStatus = "Đã ngừng bán";
    /// <summary>
    /// Null when nothing is selected or the selected item is not a SellerModuleRow.
    /// </summary>
    private SellerModuleRow? SelectedModule => ModuleList.SelectedItem as SellerModuleRow;

    /// <summary>
    /// Holds display-ready strings, so prices are already formatted when the row is built.
    /// </summary>
    private sealed class SellerModuleRow
    {
        public string Name { get; init; } = "";
        public string ModuleId { get; init; } = "";
        public string Version { get; init; } = "";
        public string Status { get; init; } = "";
        public string PriceYear { get; init; } = "";
        public string PricePerpetual { get; init; } = "";
        public string ReviewNote { get; init; } = "";

        /// <summary>Nhan ca ten hien thi lan ma DISCONTINUED.</summary>
        public bool Discontinued => string.Equals(Status, DiscontinuedStatus, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Status, "DISCONTINUED", StringComparison.OrdinalIgnoreCase);
    }

    private void ModuleList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        => UpdateModuleActions();

    /// <summary>Nut hoat dong theo tinh trang module dang chọn: chi kha dung dung luc can.</summary>
    private void UpdateModuleActions()
    {
        SellerModuleRow? row = SelectedModule;
        // No selection disables both buttons; an active module enables only stop selling, and a
        // discontinued one enables only restore.
        StopSellingButton.IsEnabled = row is { Discontinued: false };
        RestoreButton.IsEnabled = row?.Discontinued ?? false;
    }

    private async void StopSelling_Click(object sender, RoutedEventArgs e)
    {
        SellerModuleRow? selected = SelectedModule;
        if (selected is null) { StatusText.Text = HostText.L("Chưa chọn module nào."); return; }
        // Hoi xac nhan truoc khi ngung ban.
        bool confirmed = FabDesign.Message(this,
            string.Format(HostText.L("Ngừng bán «{0}»?\n\nModule sẽ ẩn với khách chưa mua. Khách đã mua vẫn tải và sử dụng được."), selected.Name),
            HostText.L("JaldaTec — Ngừng bán"), MessageBoxButton.YesNo, MessageBoxImage.Question)
            == MessageBoxResult.Yes;
        if (!confirmed) return;
        try
        {
            // After the server accepts, the list is reloaded so the row's new status and button
            // states appear.
            await MarketSession.Client.DeleteModuleAsync(selected.ModuleId);
            StatusText.Text = string.Format(HostText.L("Đã ngừng bán '{0}'."), selected.Name);
            await ReloadModulesAsync();
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    /// <summary>
    /// Unlike stop selling, restoring asks no confirmation, and the server's reply becomes the
    /// status text.
    /// </summary>
    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        SellerModuleRow? selected = SelectedModule;
        if (selected is null) { StatusText.Text = HostText.L("Chưa chọn module nào."); return; }
        try
        {
            StatusText.Text = await MarketSession.Client.RestoreModuleAsync(selected.ModuleId);
            await ReloadModulesAsync();
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private async void SavePayout_Click(object sender, RoutedEventArgs e)
    {
        // The payout text is trimmed before saving, and an empty box is sent as an empty string.
        try { StatusText.Text = await MarketSession.Client.SavePayoutAsync(PayoutBox.Text.Trim()); }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private void Publish_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // ShowDialog is modal, so the module list is reloaded only after the publish form
            // closes.
            new AuthorWindow { Owner = this }.ShowDialog();
            // Sau khi dang, tai lai danh sach module de thay module moi ngay.
            ReloadModulesAsync();
        }
        catch (Exception ex) { StatusText.Text = HostText.L("Không mở được form đăng module: ") + ex.Message; }
    }
}
