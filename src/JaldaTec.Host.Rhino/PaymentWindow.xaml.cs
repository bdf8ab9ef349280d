using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QRCoder;
using JaldaTec.Fab.Ui;
using JaldaTec.Loader;
using JaldaTec.Market;

namespace JaldaTec.Host.Rhino;

public partial class PaymentWindow : Window
{
    private readonly MarketClient _client;
    private readonly MarketItem _item;
    private readonly PurchaseTier _tier;
    private readonly string _email;
    private readonly CancellationTokenSource _cts = new();
    private long _orderCode;
    private int _amountVnd;
    private DateTimeOffset _expiresAt;
    private string _checkoutUrl = "";
    private string _appliedPromo = "";
    private DispatcherTimer? _countdown;
    // Set once the order is confirmed paid.
    public bool Paid { get; private set; }
    // Set once the order is paid or a purchased key was activated.
    public bool Completed { get; private set; }

    private PaymentWindow(MarketClient client, MarketItem item, PurchaseTier tier,
        string email, PaymentInfo pay)
    {
        InitializeComponent();
        FabDesign.Attach(this);
        _client = client;
        _item = item;
        _tier = tier;
        _email = email;
        TitleText.Text = item.Name;
        TierText.Text = tier.Label;
        Bind(pay);
    }

    // Show an order's own numbers. Called once on open and again every time the buyer
    // applies a promo: the price, the QR and the bank lines ALL change together, and
    // one missing or stale field is a transfer that cannot be matched.
    private void Bind(PaymentInfo pay)
    {
        _orderCode = pay.OrderCode;
        _checkoutUrl = pay.CheckoutUrl ?? "";
        // A zero or negative server amount falls back to the tier's list price. After a promo, the
        // server's discounted amount is shown.
        _amountVnd = pay.Amount > 0 ? pay.Amount : _tier.Amount;
        UrlBox.Text = _checkoutUrl;
        OrderLine.Text = HostText.L("Mã đơn ") + _orderCode.ToString(CultureInfo.InvariantCulture);
        ShowQr(pay.QrCode);
        ShowBankDetails(pay);
        StartCountdown(pay.ExpiresAt);

        // Runs again on every promo rebind, so the Open button and WaitBar follow the new order's
        // URL.
        if (string.IsNullOrWhiteSpace(_checkoutUrl))
        {
            OpenButton.IsEnabled = false;
            UrlBox.Text = HostText.L("(máy chủ không trả về đường dẫn thanh toán)");
            // The order IS recorded, so the buyer still has something to hand over.
            Say(HostText.L("Không tạo được trang thanh toán. Đơn đã ghi nhận — báo người bán mã đơn ở trên."), warn: true);
            WaitBar.Visibility = Visibility.Collapsed;
        }
        else
        {
            OpenButton.IsEnabled = true;
            WaitBar.Visibility = Visibility.Visible;
            Say(HostText.L("Đang chờ bạn thanh toán..."));
        }
    }

    /// <summary>
    /// Purchase flow for a paid tier. Shows the payment window, polls for the payment, and
    /// returns only after the matching module was activated.
    /// </summary>
    internal static async Task<bool> ShowForAsync(Window owner, MarketClient client,
        MarketItem item, PurchaseTier tier, string email, CancellationToken ct)
    {
        // The order is created before any window appears. If this throws, no window opens and the
        // exception reaches the caller.
        PaymentInfo pay = await client.CreatePaymentAsync(
            email, item.Id, tier.Amount, "JaldaTec " + item.Id, tier.DurationDays, ct);
        var dialog = new PaymentWindow(client, item, tier, email, pay) { Owner = owner };
        dialog.ShowDialog();
        // Completed is true after a confirmed payment or an activated key. Paid is set only for a
        // payment.
        return dialog.Completed;
    }

    private void ShowQr(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            NoQrNote.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            using var generator = new QRCodeGenerator();
            using QRCodeData data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
            byte[] png = new PngByteQRCode(data).GetGraphic(10); // 10 px per module
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = new MemoryStream(png);
            image.CacheOption = BitmapCacheOption.OnLoad;   // read the stream now, let it go
            image.EndInit();
            image.Freeze();
            QrImage.Source = image;
            QrPanel.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // A missing QR must not take the whole payment window down — the buyer
            // can still pay with the bank details, which is the fallback's whole job.
            JaldaTecLog.Warn("Khong ve duoc ma QR thanh toan: " + ex.Message);
            NoQrNote.Visibility = Visibility.Visible;
        }
    }

    // Without bank details the section is hidden and a note is shown instead,
    // rather than printing a row of empty boxes.
    private void ShowBankDetails(PaymentInfo pay)
    {
        // The display uses vi-VN grouping, so 150000 shows as "150.000 ₫". The copy button places
        // bare invariant digits, "150000", on the clipboard.
        AmountText.Text = _amountVnd.ToString("N0", CultureInfo.GetCultureInfo("vi-VN")) + " ₫";
        TransferContentBox.Text = pay.TransferContent ?? "";

        // The amount and transfer content are set before this return, so they show even without
        // bank details.
        if (!pay.HasBankDetails)
        {
            BankPanel.Visibility = Visibility.Collapsed;
            NoBankNote.Visibility = Visibility.Visible;
            return;
        }

        BankNameBox.Text = pay.BankName ?? "";
        AccountNumberBox.Text = pay.AccountNumber ?? "";
        AccountNameBox.Text = pay.AccountName ?? "";
    }

    private void CopyAccount_Click(object sender, RoutedEventArgs e)
        => CopyToClipboard(AccountNumberBox.Text, HostText.L("số tài khoản"));

    private void CopyAmount_Click(object sender, RoutedEventArgs e)
        => CopyToClipboard(_amountVnd.ToString(CultureInfo.InvariantCulture), HostText.L("số tiền"));

    private void CopyContent_Click(object sender, RoutedEventArgs e)
        => CopyToClipboard(TransferContentBox.Text, HostText.L("nội dung chuyển khoản"));

    private void CopyToClipboard(string text, string what)
    {
        // Blank text is neither copied nor reported.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        try
        {
            Clipboard.SetText(text);
            Say(string.Format(HostText.L("Đã chép {0}."), what), ok: true);
        }
        catch (Exception ex)
        {
            // The clipboard is occasionally locked by another process (a remote-
            // desktop clipboard sync, a password manager). Say so instead of lying.
            Say(string.Format(HostText.L("Không chép được ({0}) — bôi đen rồi Ctrl+C."), ex.Message), warn: true);
        }
    }

    // expiresAt can be missing — then there is nothing honest to count down to,
    // so the clock stays hidden rather than guessing a window.
    private void StartCountdown(DateTimeOffset? expiresAt)
    {
        // Stop the previous timer BEFORE anything that can throw, and never leave a
        // dead reference behind: a stale field would make TickCountdown Stop() the
        // NEW timer later, which freezes the clock for the rest of the session.
        try { _countdown?.Stop(); } catch { }
        _countdown = null;
        // A previous order may have gone red. Each new order starts in the warning colours.
        ResetCountdownColours();

        if (expiresAt is null)
        {
            CountdownPanel.Visibility = Visibility.Collapsed;
            return;
        }

        CountdownPanel.Visibility = Visibility.Visible;
        _expiresAt = expiresAt.Value;
        _countdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdown.Tick += (_, _) => TickCountdown();
        _countdown.Start();
        // Ticks once now so the clock is filled in immediately rather than one second later.
        TickCountdown();
    }

    // Paint while there is still time, go red once under two minutes or expired.
    private void TickCountdown()
    {
        TimeSpan left = _expiresAt - DateTimeOffset.Now;
        if (left <= TimeSpan.Zero)
        {
            _countdown?.Stop();
            CountdownText.Text = HostText.L("Hết hạn");
            CountdownNote.Text = HostText.L("Đóng rồi mua lại");
            GoRed();
            return;
        }

        // Shows total minutes, which can pass 60. Days are not added in. For example, 1:05:07 left
        // shows "65:07".
        CountdownText.Text = $"{left.Minutes + left.Hours * 60:0}:{left.Seconds:00}";
        CountdownNote.Text = HostText.L("còn hiệu lực");
        if (left <= TimeSpan.FromMinutes(2))
        {
            CountdownNote.Text = HostText.L("sắp hết hạn");
            GoRed();
        }
    }

    private void GoRed()
    {
        Brush danger = FabDesign.Now("RI.Danger");
        CountdownText.Foreground = danger;
        CountdownNote.Foreground = danger;
        CountdownPanel.Background = FabDesign.Now("RI.DangerSoft");
        CountdownPanel.BorderBrush = FabDesign.Now("RI.Danger");
    }

    private void ResetCountdownColours()
    {
        CountdownText.Foreground = FabDesign.Now("RI.Warning");
        CountdownNote.Foreground = FabDesign.Now("RI.Warning");
        CountdownPanel.Background = FabDesign.Now("RI.WarningSoft");
        CountdownPanel.BorderBrush = FabDesign.Now("RI.Warning");
    }

    // Pressing Enter on the coupon box should apply it, not close the whole dialog.
    private void PromoBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only while the button is enabled, so Enter during a running check does nothing.
        if (e.Key == System.Windows.Input.Key.Enter && ApplyPromoButton.IsEnabled)
        {
            e.Handled = true;
            ApplyPromoButton_Click(sender, new RoutedEventArgs());
        }
    }

    // Re-price the checkout with a coupon. The server is the only judge, so the
    // client never computes a price itself: an invalid coupon leaves the old price
    // and QR standing and says why.
    private async void ApplyPromoButton_Click(object sender, RoutedEventArgs e)
    {
        string code = (PromoBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            SayPromo(HostText.L("Chưa gõ mã nào."), warn: true);
            PromoBox.Focus();
            return;
        }

        // Re-applying the same code, in any case, creates no new order.
        if (string.Equals(code, _appliedPromo, StringComparison.OrdinalIgnoreCase))
        {
            SayPromo(HostText.L("Mã này đang được áp rồi."), ok: true);
            return;
        }

        ApplyPromoButton.IsEnabled = false;
        PromoBox.IsEnabled = false;
        SayPromo(HostText.L("Đang kiểm mã với máy chủ..."));

        try
        {
            // Read-only first, so that a rejected code cannot leave a stray order
            // behind nor tie up a new `orderCode`.
            PromoCheck check = await _client.CheckPromoAsync(code, _item.Id, _tier.Amount, _cts.Token);
            if (!check.Valid)
            {
                SayPromo("✘ " + check.Message, warn: true);
                return;
            }

            SayPromo(HostText.L("Mã hợp lệ. Đang dựng lại đơn..."));
            // The new order carries the code the server verified and replaces the
            // order this window opened, so the price, the QR and the transfer
            // content all belong to the same order.
            PaymentInfo pay = await _client.CreatePaymentAsync(
                _email, _item.Id, _tier.Amount, "JaldaTec " + _item.Id, _tier.DurationDays,
                _cts.Token, promoCode: check.Code, cancelOrderCode: _orderCode);

            // Recorded only after the new order exists. If CreatePaymentAsync throws, the old
            // order and the old applied code both stay.
            _appliedPromo = check.Code;
            // Bind swaps _orderCode. PollAsync notices the swap on its next round and follows the
            // new order.
            Bind(pay);
            SayPromo(string.Format(
                    HostText.L("✔ {0}: {1}. Giá {2} → {3}. Mã QR và nội dung chuyển khoản ở trên đã đổi theo đơn mới — chỉ dùng bản mới này."),
                    check.Code, check.Message, Vnd(_tier.Amount), Vnd(_amountVnd)),
                ok: true);

            // Show the canonical spelling ("rt20") rather than the buyer's "RT20".
            PromoBox.Text = check.Code;
        }
        catch (OperationCanceledException)
        {
            // The window closed mid-check; there is nobody left to tell.
        }
        catch (Exception ex)
        {
            // Deliberately NOT "order updated": nothing changed. The earlier order,
            // its code and its QR are all still valid; only the coupon could not be
            // applied.
            SayPromo(string.Format(HostText.L("✘ Không áp được mã: {0}. Đơn cũ vẫn dùng được như thường."), ex.Message), warn: true);
        }
        finally
        {
            ApplyPromoButton.IsEnabled = true;
            PromoBox.IsEnabled = true;
        }
    }

    // Tone + text of the coupon note.
    private void SayPromo(string text, bool ok = false, bool warn = false)
    {
        // When both flags are set, ok wins over warn.
        PromoNote.Foreground = FabDesign.Now(ok ? "RI.Success" : warn ? "RI.Danger" : "RI.TextMuted");
        PromoNote.Text = text;
    }

    private async void ActivatePurchasedKeyButton_Click(object sender, RoutedEventArgs e)
        => await ActivatePurchasedKeyAsync();

    private async void PurchasedKeyBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter || !ActivatePurchasedKeyButton.IsEnabled)
        {
            return;
        }

        e.Handled = true;
        await ActivatePurchasedKeyAsync();
    }

    private async Task ActivatePurchasedKeyAsync()
    {
        // Both the Enter key and the button route here. This guard stops a second activation once
        // one has succeeded or while one is running.
        if (Completed || !ActivatePurchasedKeyButton.IsEnabled)
        {
            return;
        }

        string entered = (PurchasedKeyBox.Text ?? "").Trim();
        // The 6-character minimum is checked locally, before any server call.
        if (entered.Length < 6)
        {
            SayPurchasedKey(HostText.L("Nhập key của module này (ít nhất 6 ký tự). Key thường nằm trong email xác nhận."), warn: true);
            PurchasedKeyBox.Focus();
            return;
        }

        ActivatePurchasedKeyButton.IsEnabled = false;
        PurchasedKeyBox.IsEnabled = false;
        SayPurchasedKey(HostText.L("Đang kiểm tra và kích hoạt key..."));
        try
        {
            LicenseActivationResult activation = await _client.ActivateLicenseAsync(
                entered, _item.Id, _cts.Token);
            if (!activation.Valid)
            {
                string reason = string.IsNullOrWhiteSpace(activation.Message)
                    ? HostText.L("Key đã hết hạn hoặc chưa có quyền sử dụng.")
                    : activation.Message;
                SayPurchasedKey(reason, warn: true);
                return;
            }

            Completed = true;
            PurchasedKeyBox.Clear();
            WaitBar.Visibility = Visibility.Collapsed;
            _countdown?.Stop();

            string text = string.IsNullOrWhiteSpace(activation.Message)
                ? HostText.L("Kích hoạt thành công. Module đã mua đã sẵn sàng.")
                : activation.Message;
            SayPurchasedKey("✔ " + text, ok: true);
            Say(HostText.L("Kích hoạt key thành công. Đang đồng bộ module..."), ok: true);
            // The pause lets the buyer read the success line before closing. ShowForAsync then
            // returns Completed as true.
            await Task.Delay(900);
            try
            {
                Close();
            }
            catch
            {
                // The activation already completed; the caller can still refresh.
            }
        }
        catch (OperationCanceledException)
        {
            // The window closed mid-check.
        }
        catch (Exception ex)
        {
            SayPurchasedKey(HostText.L("Không kích hoạt được key: ") + ex.Message, warn: true);
        }
        finally
        {
            // On success the inputs stay disabled. After the window has closed there is nothing to
            // re-enable.
            if (!Completed && IsLoaded)
            {
                ActivatePurchasedKeyButton.IsEnabled = true;
                PurchasedKeyBox.IsEnabled = true;
            }
        }
    }

    private void SayPurchasedKey(string text, bool ok = false, bool warn = false)
    {
        PurchasedKeyNote.Visibility = Visibility.Visible;
        PurchasedKeyNote.Foreground = FabDesign.Now(ok ? "RI.Success" : warn ? "RI.Danger" : "RI.TextMuted");
        PurchasedKeyNote.Text = text;
    }

    // Whole VND amounts with the `vi-VN` dot group separators a Vietnamese bank app
    // shows on a transfer amount.
    private static string Vnd(int amount) => amount.ToString("N0", CultureInfo.GetCultureInfo("vi-VN")) + " ₫";

    // ----------------------------------------- lifecycle --------------------

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // Poll only when there is a checkout to wait for.
        if (!string.IsNullOrWhiteSpace(_checkoutUrl))
        {
            // Not awaited. It runs until the order is paid, the window closes or the 2-hour limit
            // is reached.
            PollAsync();
        }
    }

    private void OpenButton_Click(object sender, RoutedEventArgs e)
        => TryOpenBrowser(silent: false);

    private void TryOpenBrowser(bool silent)
    {
        if (string.IsNullOrWhiteSpace(_checkoutUrl))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo { FileName = _checkoutUrl, UseShellExecute = true });
            if (!silent)
            {
                Say(HostText.L("Đã mở trang thanh toán. Trả xong thì quay lại đây."));
            }
        }
        catch (Exception ex)
        {
            // No shell handler / an offline browser must not be required for the
            // purchase: the URL box below is the complete fallback.
            Say(string.Format(HostText.L("Không mở được trình duyệt ({0}). Chép địa chỉ bên dưới."), ex.Message), warn: true);
        }
    }

    private async Task PollAsync()
    {
        var started = DateTime.UtcNow;
        bool saidExpired = false;
        // Which order THIS loop is confirming. A coupon swaps the order on screen,
        // so this is only used to notice the swap and follow it.
        long watching = _orderCode;

        while (true)
        {
            // 3 s while the order is live, 10 s once it has expired.
            try { await Task.Delay(saidExpired ? 10_000 : 3_000, _cts.Token); }
            catch (OperationCanceledException) { return; }

            // Re-read the current order every round.
            long current = _orderCode;
            if (current != watching)
            {
                // Move to the new order and give it the full window again.
                watching = current;
                saidExpired = false;
                started = DateTime.UtcNow;
            }

            OrderStatus status;
            try
            {
                // Asks about the snapshot in watching, not the live field, so the check after the
                // await can tell whether the order was swapped.
                status = await _client.GetOrderStatusAsync(watching, _cts.Token);
            }
            catch (OperationCanceledException) { return; }
            // Any other failure looks exactly like "pending"; the next tick retries.
            catch { continue; }

            if (watching != _orderCode)
            {
                // A coupon applied while this request was in flight. The order it
                // asked about is no longer on screen, and its answer says nothing
                // about the one that is.
                continue;
            }

            if (status.Paid)
            {
                Paid = true;
                Completed = true;
                WaitBar.Visibility = Visibility.Collapsed;
                _countdown?.Stop();
                Say(HostText.L("Thanh toán thành công. Đang đồng bộ module..."), ok: true);
                // Pauses so the success line is readable before the window closes.
                await Task.Delay(1200);
                try
                {
                    Close();
                }
                catch { }
                return;
            }

            // Surface expiry ONCE and keep going: the buyer may have transferred in
            // the last minute and the confirmation is just in transit.
            if (status.Expired && !saidExpired)
            {
                saidExpired = true;
                Say(HostText.L("Mã đã hết hạn. Nếu bạn VỪA chuyển tiền thì cứ để cửa sổ này mở — vẫn đang kiểm. Chưa chuyển thì đóng lại rồi bấm mua lần nữa."), warn: true);
            }

            // The 2-hour limit counts from when the current order was first watched and restarts
            // on every swap. That is at most about 2,400 polls at 3 s, fewer once expired.
            if (DateTime.UtcNow - started > TimeSpan.FromHours(2))
            {
                break;
            }
        }

        // Only polling stops here. «Tôi đã chuyển tiền» still asks the server on demand.
        WaitBar.Visibility = Visibility.Collapsed;
        Say(HostText.L("Đã theo dõi 2 giờ mà chưa thấy tiền về. Bấm «Tôi đã chuyển tiền» để kiểm lại, hoặc báo người bán kèm mã đơn ở trên."), warn: true);
    }

    private async void CheckNowButton_Click(object sender, RoutedEventArgs e)
    {
        CheckNowButton.IsEnabled = false;
        Say(HostText.L("Đang kiểm với máy chủ..."));
        try
        {
            // Always asks about the order currently on screen, and can run alongside the polling
            // loop.
            OrderStatus status = await _client.GetOrderStatusAsync(_orderCode, _cts.Token);
            if (status.Paid)
            {
                Paid = true;
                Completed = true;
                WaitBar.Visibility = Visibility.Collapsed;
                _countdown?.Stop();
                Say(HostText.L("Đã nhận được thanh toán. Đang đồng bộ module..."), ok: true);
                await Task.Delay(1200);
                try
                {
                    Close();
                }
                catch { }
                return;
            }

            // Say WHY it isn't through, because "nothing yet" and "your bill has
            // lapsed" send the buyer in opposite directions.
            Say(status.Expired
                ? HostText.L("Máy chủ chưa thấy tiền về, và mã đã hết hạn. Nếu vừa chuyển thì chờ thêm ít phút rồi bấm lại.")
                : HostText.L("Máy chủ chưa thấy tiền về. Ngân hàng có thể chậm vài phút — bấm lại sau ít phút."),
                warn: true);
        }
        catch (Exception ex)
        {
            Say(HostText.L("Không hỏi được máy chủ: ") + ex.Message, warn: true);
        }
        finally
        {
            CheckNowButton.IsEnabled = true;
        }
    }

    private void Say(string text, bool ok = false, bool warn = false)
    {
        StatusText.Foreground = FabDesign.Now(ok ? "RI.Success" : warn ? "RI.Danger" : "RI.TextMuted");
        StatusText.Text = text;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // Stop the clock before anything else: the timer lives on the dispatcher, so
        // leaving it armed would keep ticking into this closed window.
        try
        {
            _countdown?.Stop();
            _countdown = null;
        }
        catch { }

        // A window the buyer closed unpaid cancels its order. Fire-and-forget,
        // its result does not matter here.
        if (!Paid)
        {
            long stale = _orderCode;
            MarketClient client = _client;
            // The code and client are copied to locals first. No token is passed, so the
            // _cts.Cancel below does not stop this request.
            _ = Task.Run(() => client.CancelOrderAsync(stale));
        }

        try
        {
            // Cancelling ends PollAsync's delay and any check, promo or activation request in
            // flight.
            _cts.Cancel();
            _cts.Dispose();
        }
        catch { }

        base.OnClosed(e);
    }
}
