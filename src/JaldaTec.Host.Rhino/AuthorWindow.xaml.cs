/*
 * Runs the marketplace owner's admin window: a password checked against the server unlocks the
 * tabs, and the stored password then goes with every later admin call. From there the window
 * builds an UploadModuleRequest from the form and uploads it, and it lists, discontinues and
 * restores market modules. It also cleans up storage, inspects and configures PayOS, registers the
 * webhook, reconciles pending orders and changes the admin password. Each handler awaits the
 * shared MarketSession.Client with ConfigureAwait(true), so control returns to the UI thread and
 * the handler can update StatusText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;
using Microsoft.Win32;
using JaldaTec.Contracts;
using JaldaTec.Loader;
using JaldaTec.Market;

namespace JaldaTec.Host.Rhino
{
    using Fab = JaldaTec.Fab.Ui.FabDesign;

    /// <summary>
    /// Cửa sổ của chủ sàn: đăng nhập bằng mật khẩu admin, rồi mã hoá + đăng module lên chợ.
    ///
    /// Quyền THẬT nằm ở server. Mật khẩu chỉ giữ trong bộ nhớ, không
    /// ghi đĩa, mất khi đóng cửa sổ.
    /// </summary>
    public partial class AuthorWindow : Window
    {
        /// <summary>
        /// User name sent with every admin call in this window; only the password is entered by the
        /// user.
        /// </summary>
        private const string AdminUser = "admin";

        /// <summary>
        /// Stays empty until a login succeeds; its length decides whether the login button can be
        /// pressed again.
        /// </summary>
        private string _password = "";
        /// <summary>
        /// Market list from the last successful reload; a failed reload leaves the previous array
        /// in place.
        /// </summary>
        private MarketItem[] _modules = Array.Empty<MarketItem>();

        public AuthorWindow()
        {
            InitializeComponent();
            Fab.Attach(this);
            RhinoWindows.SetRhinoOwner(this);
            // Focus is set on Loaded, so the password box is ready for typing as soon as the
            // window appears.
            Loaded += (_, _) => PasswordBox.Focus();
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the password box runs the same path as clicking the login button.
            if (e.Key == Key.Enter)
                LoginButton_Click(sender, e);
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            var password = PasswordBox.Password;
            if (string.IsNullOrWhiteSpace(password)) return;

            LoginButton.IsEnabled = false;
            StatusText.Text = HostText.L("Đang xác thực…");

            try
            {
                // The password is verified before anything is stored; a false reply returns early,
                // but the finally block still runs and re-enables the button.
                var ok = await MarketSession.Client.VerifyAdminAsync(AdminUser, password).ConfigureAwait(true);
                if (!ok)
                {
                    StatusText.Text = HostText.L("Sai mật khẩu chủ sàn.");
                    return;
                }

                _password = password;   // giữ trên máy; mất khi đóng cửa sổ
                // The shared client also gets the password. Upload, delete and restore below pass
                // no password, while the other admin handlers pass _password explicitly.
                MarketSession.Client.AdminPassword = password;

                Tabs.IsEnabled = true;
                PasswordBox.IsEnabled = false;
                LoginButton.Content = HostText.L("Đã đăng nhập");
                StatusText.Text = HostText.L("Đã đăng nhập. Điền form rồi bấm «Mã hoá và đăng lên chợ».");

                PrefillCategory();
                // The module list loads only after login, because the tabs that show it stay
                // disabled until then.
                await ReloadModulesAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                JaldaTecLog.Error("Xác thực chủ sàn lỗi.", ex);
                StatusText.Text = HostText.L("Không kết nối được máy chủ: ") + ex.Message;
            }
            finally
            {
                // After a successful login _password is non-empty, so the button stays disabled.
                // After a wrong password or a connection error it is still empty, so the user can
                // try again.
                LoginButton.IsEnabled = _password.Length == 0;
            }
        }

        private void PrefillCategory()
        {
            // Suggests a default category only when the field is blank, so an existing entry is
            // kept.
            if (string.IsNullOrWhiteSpace(CategoryBox.Text))
                CategoryBox.Text = "Công cụ";
        }

        private void PickDll_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = HostText.L("Chọn DLL gốc của module"),
                Filter = HostText.L("Thư viện .NET (*.dll)|*.dll"),
            };
            if (dialog.ShowDialog(this) != true) return;

            DllBox.Text = dialog.FileName;
            // The name is filled only when blank, and a "JaldaTec.Tools." prefix is stripped, so
            // picking JaldaTec.Tools.Foo.dll suggests "Foo".
            if (string.IsNullOrWhiteSpace(NameBox.Text))
                NameBox.Text = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName)
                    .Replace("JaldaTec.Tools.", "");
        }

        private void PickIcon_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = HostText.L("Chọn ảnh nút"),
                Filter = HostText.L("Ảnh (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"),
            };
            if (dialog.ShowDialog(this) == true)
                IconBox.Text = dialog.FileName;
        }

        private void FreeCheck_Changed(object sender, RoutedEventArgs e)
        {
            // The null check guards against the Changed event firing during InitializeComponent,
            // before TierPanel has been connected. Checking Free disables the whole pricing panel.
            if (TierPanel != null)
                TierPanel.IsEnabled = FreeCheck.IsChecked != true;
        }

        /// <summary>0 tick = module cho mọi loại tài liệu (Model, Layout và Grasshopper).</summary>
        private ModuleDocumentScope ReadScope()
        {
            // Flags are OR-ed together from the ticked boxes. For example, ticking only Layout
            // returns Layout alone, while ticking none gives 0, which turns into all three scopes.
            ModuleDocumentScope scope = 0;
            if (ScopeModel.IsChecked == true) scope |= ModuleDocumentScope.Model;
            if (ScopeLayout.IsChecked == true) scope |= ModuleDocumentScope.Layout;
            if (ScopeGrasshopper.IsChecked == true) scope |= ModuleDocumentScope.Grasshopper;
            return scope == 0 ? ModuleDocumentScope.Model | ModuleDocumentScope.Layout | ModuleDocumentScope.Grasshopper : scope;
        }

        private async void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            // The DLL path and the name are the only fields required before a request is built;
            // empty optional fields are sent as empty trimmed strings.
            if (string.IsNullOrWhiteSpace(DllBox.Text))
            {
                StatusText.Text = HostText.L("Chưa chọn file DLL của module.");
                return;
            }
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            {
                StatusText.Text = HostText.L("Chưa đặt tên module.");
                return;
            }

            var free = FreeCheck.IsChecked == true;
            var request = new UploadModuleRequest
            {
                DllPath = DllBox.Text.Trim(),
                IconPath = IconBox.Text.Trim(),
                Name = NameBox.Text.Trim(),
                ModuleId = IdBox.Text.Trim(),
                Description = DescBox.Text.Trim(),
                Usage = UsageBox.Text.Trim(),
                Requirements = RequirementsBox.Text.Trim(),
                Limitations = LimitationsBox.Text.Trim(),
                Category = CategoryBox.Text.Trim(),
                Keywords = KeywordsBox.Text.Trim(),
                TabName = TabBox.Text.Trim(),
                GroupPath = GroupBox.Text.Trim(),
                ButtonName = ButtonBox.Text.Trim(),
                ReleaseNotes = NotesBox.Text.Trim(),
                SupportedDocuments = ReadScope(),

                // miễn phí thì tắt cả bậc; tính phí thì bật những bậc người bán chọn
                IsFree = free,
                Author = "EXAMPLE AUTHOR",
                Publisher = "EXAMPLE AUTHOR",
                Contact = JaldaTecPublisher.ContactLine,
                SupportEmail = "support@author.example",
                SupportPhone = "0900000000",
                TrialEnabled = !free && TrialCheck.IsChecked == true,
                TrialDays = NumberText.ParseInt(TrialDaysBox.Text, 30),
                YearEnabled = !free && YearCheck.IsChecked == true,
                PriceYear = NumberText.ParseInt(PriceYearBox.Text, 0),
                PerpetualEnabled = !free && PerpetualCheck.IsChecked == true,
                PricePerpetual = NumberText.ParseInt(PricePerpetualBox.Text, 0),
            };

            // Price = giá dương rẻ nhất trong giá năm / vĩnh viễn đang bật (không có thì 0)
            var prices = new[] { request.YearEnabled ? request.PriceYear : 0, request.PerpetualEnabled ? request.PricePerpetual : 0 };
            // Example: year on at 500000 and perpetual on at 0 gives {500000, 0}, which filters to
            // 500000. With both off the values are {0, 0}, the filtered set is empty,
            // DefaultIfEmpty supplies 0, and Price becomes "0".
            var cheapest = prices.Where(v => v > 0).DefaultIfEmpty(0).Min();
            // The invariant culture keeps the price string free of locale digit grouping.
            request.Price = cheapest.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // A trial alone counts as a tier. A paid module with no tier enabled is rejected here,
            // after the request has been built but before anything is sent.
            if (!free && !request.TrialEnabled && !request.YearEnabled && !request.PerpetualEnabled)
            {
                StatusText.Text = HostText.L("Module tính phí nhưng chưa bật bậc bán nào — người mua sẽ không mua được.");
                return;
            }

            UploadButton.IsEnabled = false;
            StatusText.Text = HostText.L("Đang mã hoá và đăng lên chợ…");

            try
            {
                // Encryption and upload both happen inside UploadModuleAsync; the returned message
                // goes only to the log, and the status shows the module name instead.
                var message = await MarketSession.Client.UploadModuleAsync(request).ConfigureAwait(true);
                JaldaTecLog.Info("Đăng module xong: " + message);
                StatusText.Text = string.Format(HostText.L("Đã đăng «{0}» lên chợ."), request.Name);
                await ReloadModulesAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                JaldaTecLog.Error("Đăng module lỗi.", ex);
                StatusText.Text = HostText.L("Đăng thất bại: ") + ex.Message;
                Fab.Message(this, ex.Message, HostText.L("JaldaTec — đăng module thất bại"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The upload button is re-enabled whether the upload succeeded or failed, so
                // another upload can follow.
                UploadButton.IsEnabled = true;
            }
        }

        private async Task ReloadModulesAsync()
        {
            try
            {
                _modules = await MarketSession.Client.GetMarketAsync().ConfigureAwait(true);
                // Rows are anonymous objects. SelectedModuleId reads their Id property at run
                // time, so renaming Id in this projection breaks selection without a compile
                // error.
                ModuleList.ItemsSource = _modules.Select(m => new
                {
                    m.Name,
                    m.Id,
                    m.Version,
                    Seller = string.IsNullOrWhiteSpace(m.SellerName) ? HostText.L("(chủ sàn)") : m.SellerName,
                    // Ngừng bán = người mua KHÔNG mua được nữa, dù module vẫn chạy tiếp
                    Status = m.Discontinued ? HostText.T("Ngừng bán", "Discontinued", "販売停止") : m.IsFree ? HostText.L("Miễn phí") : HostText.L("Đang bán"),
                }).ToList();
            }
            catch (Exception ex)
            {
                // A failed reload is logged as a warning and shown in the status, but it never
                // throws, so callers can await it after their own success message.
                JaldaTecLog.Warn("Tải danh sách module lỗi: " + ex.Message);
                StatusText.Text = HostText.L("Không tải được danh sách: ") + ex.Message;
            }
        }

        private async void ReloadModules_Click(object sender, RoutedEventArgs e)
        {
            await ReloadModulesAsync().ConfigureAwait(true);
        }

        private string SelectedModuleId()
        {
            // With no row selected the method returns an empty string, and callers check its
            // length before acting.
            if (ModuleList.SelectedItem == null) return "";
            // dynamic vì item là kiểu ẩn danh (Name, Id, ...)
            return (string)((dynamic)ModuleList.SelectedItem).Id;
        }

        private async void Discontinue_Click(object sender, RoutedEventArgs e)
        {
            var id = SelectedModuleId();
            if (id.Length == 0) { StatusText.Text = HostText.L("Chưa chọn module nào."); return; }
            // Nothing is sent unless the user answers Yes in the confirmation dialog.
            if (Fab.Message(this, string.Format(HostText.L("Ngừng bán «{0}»?\n\nModule sẽ ẩn khỏi gian hàng với người CHƯA mua.\nNgười ĐÃ mua vẫn tải và chạy bình thường."), id), "JaldaTec", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                // The module list is refreshed only when the server call succeeds; on error the
                // status shows the message and the list is unchanged.
                await MarketSession.Client.DeleteModuleAsync(id).ConfigureAwait(true);
                StatusText.Text = HostText.L("Đã ngừng bán ") + id;
                await ReloadModulesAsync().ConfigureAwait(true);
            }
            catch (Exception ex) { StatusText.Text = HostText.L("Lỗi: ") + ex.Message; }
        }

        private async void Restore_Click(object sender, RoutedEventArgs e)
        {
            var id = SelectedModuleId();
            if (id.Length == 0) { StatusText.Text = HostText.L("Chưa chọn module nào."); return; }
            try
            {
                // The server's reply text is shown as the status as-is.
                StatusText.Text = await MarketSession.Client.RestoreModuleAsync(id).ConfigureAwait(true);
                await ReloadModulesAsync().ConfigureAwait(true);
            }
            catch (Exception ex) { StatusText.Text = HostText.L("Lỗi: ") + ex.Message; }
        }

        private async void Cleanup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A dry run is always requested first and its report is shown in the confirmation.
                // Only Yes triggers the real cleanup; otherwise the dry-run report is left in the
                // status.
                var dryRun = await MarketSession.Client.CleanupStorageAsync(AdminUser, _password, dryRun: true).ConfigureAwait(true);
                if (Fab.Message(this, dryRun + HostText.L("\n\nXoá thật?"), HostText.L("JaldaTec — dọn kho"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                { StatusText.Text = dryRun; return; }
                StatusText.Text = await MarketSession.Client.CleanupStorageAsync(AdminUser, _password, dryRun: false).ConfigureAwait(true);
            }
            catch (Exception ex) { StatusText.Text = HostText.L("Lỗi: ") + ex.Message; }
        }

        private async void PayOsStatus_Click(object sender, RoutedEventArgs e)
        {
            PayOsStatusText.Text = HostText.L("Đang hỏi máy chủ…");
            try
            {
                var s = await MarketSession.Client.GetPayOsStatusAsync(AdminUser, _password).ConfigureAwait(true);
                var lines = new List<string>
                {
                    $"Client ID    : {Set(s.ClientIdSet)}  ({s.ClientIdFrom})",
                    $"API key      : {Set(s.ApiKeySet)}  ({s.ApiKeyFrom})",
                    $"Checksum key : {Set(s.ChecksumKeySet)}  ({s.CheckSumKeyFrom})",
                    string.Format(HostText.L("Thử gọi PayOS: {0}"), s.KeyCheck),
                    "",
                    "Webhook URL  : " + s.WebhookUrl,
                    string.Format(HostText.L("Đã từng gọi  : {0}"), s.WebhookEverCalled ? HostText.L("có") : HostText.L("CHƯA BAO GIỜ")),
                    string.Format(HostText.L("Lần gần nhất : {0}"), s.WebhookLastSeen),
                    "",
                    string.Format(HostText.L("Đơn còn treo : {0}"), s.StaleOrderCount),
                };
                // Only the first 10 stale orders are listed, while the count line above shows the
                // server's full total.
                foreach (var o in s.StaleOrders.Take(10))
                    lines.Add($"   #{o.OrderCode}  {o.Amount:N0}đ  {o.Status}  {o.Email}");
                // The webhook warning is added only when the server reports that the webhook has
                // never been called.
                if (!s.WebhookEverCalled)
                    lines.Add(HostText.L("\n⚠ PayOS chưa gọi webhook lần nào. Khách trả tiền xong máy chủ sẽ không biết — bấm «Đăng ký webhook»."));
                PayOsStatusText.Text = string.Join("\n", lines);
            }
            catch (Exception ex) { PayOsStatusText.Text = HostText.L("Lỗi: ") + ex.Message; }
        }

        private async void ConfirmWebhook_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = HostText.L("Đang đăng ký webhook với PayOS…");
            try
            {
                var r = await MarketSession.Client.ConfirmWebhookAsync(AdminUser, _password, "").ConfigureAwait(true);
                // Shows the registered URL on success and PayOS's error text otherwise.
                StatusText.Text = r.Ok ? HostText.L("Đã đăng ký webhook: ") + r.Url : HostText.L("PayOS từ chối: ") + r.Error;
            }
            catch (Exception ex) { StatusText.Text = HostText.L("Lỗi: ") + ex.Message; }
        }

        private async void Reconcile_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = HostText.L("Đang đối soát đơn treo…");
            try
            {
                var r = await MarketSession.Client.ReconcileOrdersAsync(AdminUser, _password).ConfigureAwait(true);
                // The server message is followed by checked, recovered and failed counts.
                StatusText.Text = r.Message + string.Format(HostText.L(" (kiểm {0}, cứu được {1}, lỗi {2})"), r.CheckedCount, r.RecoveredCount, r.Failed);
            }
            catch (Exception ex) { StatusText.Text = HostText.L("Lỗi: ") + ex.Message; }
        }

        /// <summary>
        /// Turns a configured flag into a short set or not-set label for the PayOS status lines.
        /// </summary>
        private static string Set(bool set) => set ? HostText.L("đã đặt") : HostText.L("CHƯA ĐẶT");

        private async void SavePayOs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var reply = await MarketSession.Client.SetPayOsConfigAsync(AdminUser, _password,
                    ClientIdBox.Text.Trim(), ApiKeyBox.Text.Trim(), ChecksumKeyBox.Text.Trim()).ConfigureAwait(true);
                // The key fields are cleared only after the server accepts them; on an exception
                // they keep their text so the user can retry.
                ClientIdBox.Clear();
                ApiKeyBox.Clear();
                ChecksumKeyBox.Clear();
                StatusText.Text = reply.Message;
            }
            catch (Exception ex) { StatusText.Text = HostText.L("Lỗi: ") + ex.Message; }
        }

        private async void ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            var fresh = InputDialog.Ask(this, HostText.L("Đổi mật khẩu chủ sàn"),
                HostText.L("Mật khẩu mới.\n\nLƯU Ý: đổi xong thì mật khẩu cũ trong fly secret KHÔNG còn vào được nữa — bản băm trong cơ sở dữ liệu thắng cấu hình. Quên thì phải xoá tay hai dòng admin.password.* trong bảng AppSettings."), "");
            // A blank or cancelled entry stops here and changes nothing.
            if (string.IsNullOrWhiteSpace(fresh)) return;
            try
            {
                // The old password authorises the change. Both local copies are replaced only
                // after the server succeeds, so a failure leaves the old password in use for later
                // calls.
                var message = await MarketSession.Client.ChangeAdminPasswordAsync(_password, fresh).ConfigureAwait(true);
                _password = fresh;
                MarketSession.Client.AdminPassword = fresh;
                StatusText.Text = message;
            }
            catch (Exception ex) { StatusText.Text = HostText.L("Lỗi: ") + ex.Message; }
        }
    }
}
