/*
 * Builds a modal detail window for one marketplace item and returns the purchase tier the user
 * clicks, or null. Show creates the window, and the constructor runs Fill once. Fill sets the
 * header, then calls the section builders in a fixed order, and that order is the order the
 * sections appear in the Body panel. The shared helpers Section, Table, Add and Note give the
 * sections a common look. Reviews load asynchronously after the panel is built, and the version
 * picker writes into a session-wide pin map and then raises a modules-changed notification. A tier
 * button stores its tier and sets DialogResult, which closes the dialog and hands that tier back
 * through Show.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JaldaTec.Fab.Ui;
using JaldaTec.Market;

namespace JaldaTec.Host.Rhino
{
    /// <summary>
    /// Trang chi tiết của một module trên chợ.
    /// Đủ mọi thông tin cần nắm trước khi ấn tải/cài, và nếu cần thì dùng thử hoặc mua ngay tại đây.
    ///
    /// Module nào chưa viết phần hướng dẫn thì bỏ qua chỗ đó, không hiện mục trống.
    /// </summary>
    public partial class ModuleDetailWindow : Window
    {
        /// <summary>
        /// Set once in the constructor; every builder below reads the item from here.
        /// </summary>
        private readonly MarketItem _item;

        /// <summary>Gói khách bấm mua/dùng thử ở dưới cùng (null nếu chỉ xem rồi đóng).</summary>
        private PurchaseTier _selected;

        // ── Đánh giá: sao và lời bình của chính khách ──
        private int _myStars;
        /// <summary>
        /// Filled in order 1 to 5, so the button at index i stands for i + 1 stars; SetStars relies
        /// on that order.
        /// </summary>
        private readonly List<Button> _starButtons = new List<Button>();
        /// <summary>
        /// This and the status text are created only for licensed users, and _reviewList only when
        /// reviews are enabled, so the methods that use them check for null first.
        /// </summary>
        private TextBox _commentBox;
        private TextBlock _reviewStatus;
        private StackPanel _reviewList;

        /// <summary>
        /// Private, so windows are made only through Show. Fill must run after InitializeComponent
        /// because it writes into the named elements and the Body panel that InitializeComponent
        /// creates.
        /// </summary>
        private ModuleDetailWindow(MarketItem item, string installedVersion)
        {
            InitializeComponent();
            FabDesign.Attach(this);
            _item = item;
            Title = HostText.L("Thông tin module — ") + item.Name;
            Fill(installedVersion);
        }

        private void Fill(string installedVersion)
        {
            // The bundled icon is set first so something is visible at once; when a URL exists,
            // the remote image is loaded without waiting and replaces it later.
            ModuleIcon.Source = ModuleIcons.Get(_item.Name);
            if (!string.IsNullOrWhiteSpace(_item.IconUrl))
            {
                ModuleIconLoader.LoadIntoAsync(ModuleIcon, _item.IconUrl);
            }

            // Falls back to the button name when the item has a blank name.
            NameText.Text = string.IsNullOrWhiteSpace(_item.Name) ? _item.ButtonName : _item.Name;
            OwnText.Text = MarketItemText.DescribeOwnership(_item);
            // Colour priority: licensed shows success even if the expired flag is set; otherwise
            // expired shows danger, and anything else is muted.
            OwnText.Foreground = _item.Licensed ? FabDesign.Now("RI.Success") : _item.Expired ? FabDesign.Now("RI.Danger") : FabDesign.Now("RI.TextMuted");
            DescText.Text = string.IsNullOrWhiteSpace(_item.Description)
                ? HostText.L("(Tác giả chưa viết mô tả)")
                : _item.Description;

            // Each builder appends to Body, so changing the order of these calls reorders the
            // page.
            BuildTiers();
            BuildUsage();
            BuildAuthor();
            BuildVersion(installedVersion);
            BuildTechnical();
            BuildReviews();
        }

        /// <summary>Đánh giá: khách đang dùng module thì ô chấm sao + ô bình luận; ai cũng xem được danh sách.</summary>
        private void BuildReviews()
        {
            // With reviews disabled there is no heading, no list and no review request at all.
            if (!_item.ReviewsEnabled) return;      // tác giả tắt phần này
            Section(HostText.L("Đánh giá"));
            if (_item.Licensed)
            {
                var stars = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 6) };
                for (var i = 1; i <= 5; i++)
                {
                    // Copies the loop variable so each click handler keeps its own number; the
                    // for-loop variable is shared, so without the copy every star would call
                    // SetStars(6).
                    var value = i;
                    var star = new Button
                    {
                        Content = "☆",                  // ☆ / ★ theo tay chọn
                        FontSize = 21,
                        Width = 34,
                        Height = 32,
                        Padding = new Thickness(0),
                        Background = Brushes.Transparent,
                        BorderThickness = new Thickness(0),
                        Foreground = FabDesign.Now("RI.Warning"),
                        Cursor = Cursors.Hand,
                        ToolTip = value + " sao",
                    };
                    star.Click += (_, _) => SetStars(value);
                    _starButtons.Add(star);
                    stars.Children.Add(star);
                }
                Body.Children.Add(stars);

                _commentBox = new TextBox
                {
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    Height = 60,
                    Padding = new Thickness(7, 5, 7, 5),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                };
                Body.Children.Add(_commentBox);
                var send = new Button
                {
                    Content = HostText.L("Gửi đánh giá"), Padding = new Thickness(14, 6, 14, 6),
                    Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
                };
                send.Click += SendReview_Click;
                Body.Children.Add(send);
                // Starts empty and is kept in a field so the send handler can show its result or
                // error here.
                _reviewStatus = Note("");
                Body.Children.Add(_reviewStatus);
            }
            else
            {
                Body.Children.Add(Note(HostText.L("Chỉ người đang dùng module này mới đánh giá được."), false));
            }

            _reviewList = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            Body.Children.Add(_reviewList);
            // Not awaited; LoadReviewsAsync catches its own exceptions and reports them inside the
            // list instead.
            _ = LoadReviewsAsync();
        }

        /// <summary>
        /// Example: value 3 fills the buttons at indexes 0, 1 and 2 and leaves 3 and 4 hollow.
        /// </summary>
        private void SetStars(int value)
        {
            _myStars = value;
            for (var i = 0; i < _starButtons.Count; i++)
            {
                _starButtons[i].Content = i < value ? "★" : "☆";
            }
        }

        private async System.Threading.Tasks.Task LoadReviewsAsync()
        {
            try
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, which the control
                // updates below need.
                var data = await MarketSession.Client.GetReviewsAsync(_item.Id).ConfigureAwait(true);
                // Đánh giá cũ của chính mình (nếu có) thì hiện lại sao và lời bình để sửa tiếp.
                if (data.Mine != null && _commentBox != null)
                {
                    SetStars(data.Mine.Stars);
                    _commentBox.Text = data.Mine.Comment ?? "";
                }
                RenderReviews(data);
            }
            catch (Exception ex)
            {
                // A failed load appends an error note to the list instead of throwing.
                _reviewList?.Children.Add(Note(HostText.L("Không tải được đánh giá: ") + ex.Message, false));
            }
        }

        private void RenderReviews(ModuleReviews data)
        {
            if (_reviewList == null) return;
            // Clearing first lets the reload after a post replace the list rather than add to it.
            _reviewList.Children.Clear();
            // The empty message shows when the count is zero or the list is null, even if the
            // other one says otherwise.
            if (data.Count == 0 || data.Reviews == null)
            {
                _reviewList.Children.Add(Note(HostText.L("Chưa có đánh giá nào."), false));
                return;
            }
            _reviewList.Children.Add(new TextBlock
            {
                Text = string.Format(HostText.L("{0:0.0} ★ · {1} đánh giá"), data.Average, data.Count),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6),
            });
            foreach (var review in data.Reviews)
            {
                var head = new TextBlock
                {
                    Text = review.StarsText + "   " + review.WhenText,
                    FontSize = 11,
                    Foreground = FabDesign.Now("RI.Warning"),
                };
                var stack = new StackPanel();
                stack.Children.Add(head);
                // The comment line is added only when the review has non-blank text, so a
                // stars-only review is just its header.
                if (!string.IsNullOrWhiteSpace(review.Comment))
                {
                    stack.Children.Add(new TextBlock
                    {
                        Text = review.Comment, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
                    });
                }
                _reviewList.Children.Add(new Border
                {
                    Child = stack,
                    Padding = new Thickness(10, 7, 10, 7),
                    Margin = new Thickness(0, 0, 0, 5),
                    Background = FabDesign.Now("RI.SurfaceAlt"),
                    CornerRadius = new CornerRadius(5),
                });
            }
        }

        /// <summary>
        /// async void because it is an event handler; every failure after the checks is caught
        /// below so nothing escapes to the dispatcher.
        /// </summary>
        private async void SendReview_Click(object sender, RoutedEventArgs e)
        {
            if (_reviewStatus == null || _commentBox == null) return;
            // Blocks posting with no rating and shows the reason in danger colour.
            if (_myStars < 1)
            {
                _reviewStatus.Text = HostText.L("Chọn số sao trước khi gửi.");
                _reviewStatus.Foreground = FabDesign.Now("RI.Danger");
                return;
            }
            var button = (Button)sender;
            // Disabled while the request runs so repeated clicks cannot post twice; the finally
            // block re-enables it even when the post fails.
            button.IsEnabled = false;
            try
            {
                var ack = await MarketSession.Client
                    .PostReviewAsync(_item.Id, _myStars, _commentBox.Text)
                    .ConfigureAwait(true);
                // Shows the acknowledgement text the server returned, as is.
                _reviewStatus.Text = ack;
                _reviewStatus.Foreground = FabDesign.Now("RI.Success");
                // Reloads so the list and the average include the review just sent.
                await LoadReviewsAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _reviewStatus.Text = ex.Message;
                _reviewStatus.Foreground = FabDesign.Now("RI.Danger");
            }
            finally { button.IsEnabled = true; }
        }

        private void BuildTiers()
        {
            // "giá 2.000.000 (thường 3.000.000)" — giá nhỏ trong ngoặc, không xoá mờ, chỉ khi có sale.
            string WithBefore(int now, int before) =>
                _item.ShowSale && before > now
                    ? string.Format(HostText.L("{0} (thường {1})"), MarketItemText.FormatVnd(now), MarketItemText.FormatVnd(before))
                    : MarketItemText.FormatVnd(now);

            // Free, discontinued and no-tier items each return early, so none of the tier buttons
            // below appear for them.
            if (_item.IsFree)
            {
                Section(HostText.L("Giá"));
                Body.Children.Add(Note(_item.Licensed
                    ? HostText.L("Module miễn phí, bạn đã nhận rồi.")
                    : HostText.L("Module miễn phí — bấm 'Nhận miễn phí' ở ô ngoài cửa hàng.")));
                return;
            }

            if (_item.Discontinued)
            {
                Section(HostText.L("Gói bán"));
                // Discontinued items show an alarm note worded by whether the user already holds a
                // license.
                Body.Children.Add(Note(_item.Licensed
                    ? HostText.L("Module này đã NGỪNG BÁN. Quyền dùng của bạn vẫn còn — tải và chạy bình thường, chỉ là sẽ không có bản cập nhật mới.")
                    : HostText.L("Module này đã NGỪNG BÁN nên không mua được nữa."), alarm: true));
                return;
            }

            // The heading changes for licensed users because the buttons then extend or change an
            // existing license.
            Section(_item.Licensed ? HostText.L("Đổi gói / gia hạn") : HostText.L("Chọn gói"));

            if (!_item.HasAnyTier)
            {
                Body.Children.Add(Note(HostText.L("Tác giả chưa mở bán gói nào cho module này."), alarm: true));
                return;
            }

            // The trial button stays disabled once this machine has used the trial or the user is
            // already licensed; it carries Amount 0 and IsTrial.
            if (_item.TrialEnabled)
            {
                Body.Children.Add(TierButton(
                    string.Format(HostText.L("Dùng thử {0} ngày"), _item.TrialDays),
                    _item.TrialUsed ? HostText.L("Máy này đã dùng thử rồi") : HostText.L("Miễn phí, mỗi máy một lần"),
                    new PurchaseTier { Label = HostText.L("Dùng thử"), Amount = 0, DurationDays = _item.TrialDays, IsTrial = true },
                    enabled: !_item.TrialUsed && !_item.Licensed));
            }
            // Enabled only when the yearly price is above 0; the tier lasts 365 days.
            if (_item.YearEnabled)
            {
                Body.Children.Add(TierButton(
                    string.Format(HostText.L("Theo năm — {0}"), WithBefore(_item.PriceYear, _item.PriceYearBefore)),
                    HostText.L("Dùng trong 365 ngày, hết hạn thì gia hạn"),
                    new PurchaseTier { Label = HostText.L("Theo năm"), Amount = _item.PriceYear, DurationDays = 365 },
                    enabled: _item.PriceYear > 0));
            }
            // The perpetual tier carries 0 days, unlike the yearly tier's 365, and is enabled only
            // when its price is above 0.
            if (_item.PerpetualEnabled)
            {
                Body.Children.Add(TierButton(
                    string.Format(HostText.L("Vĩnh viễn — {0}"), WithBefore(_item.PricePerpetual, _item.PricePerpetualBefore)),
                    HostText.L("Mua một lần, không hết hạn"),
                    new PurchaseTier { Label = HostText.L("Vĩnh viễn"), Amount = _item.PricePerpetual, DurationDays = 0 },
                    enabled: _item.PricePerpetual > 0));
            }

            // Shown only to licensed users with a days-left value; the expiry date is added when
            // known and converted to local time, for example "còn 12 ngày, hết hạn ngày 20/05/…".
            if (_item.Licensed && _item.DaysLeft.HasValue)
            {
                Body.Children.Add(Note(_item.ExpiresAt.HasValue
                    ? string.Format(HostText.L("Quyền dùng hiện tại còn {0} ngày, hết hạn ngày {1:dd/MM/yyyy}. Mua gói mới sẽ cộng tiếp vào quyền đang có."), _item.DaysLeft.Value, _item.ExpiresAt.Value.ToLocalTime())
                    : string.Format(HostText.L("Quyền dùng hiện tại còn {0} ngày. Mua gói mới sẽ cộng tiếp vào quyền đang có."), _item.DaysLeft.Value)));
            }
        }

        /// <summary>Liên hệ: đủ bộ người mua cần hỏi tác giả nếu có trục trặc.</summary>
        private void BuildAuthor()
        {
            Section(HostText.L("Tác giả & hỗ trợ"));
            // Each field takes the first non-blank value in its chain; the author prefers Author,
            // then Publisher, then SellerName, and only then the fixed default.
            var author = FirstNonEmpty(_item.Author, _item.Publisher, _item.SellerName, "NGUYEN VAN AN");
            var owner = FirstNonEmpty(_item.Publisher, _item.Author, "NGUYEN VAN AN");
            var email = FirstNonEmpty(_item.EffectiveEmail, "LIENHE@PUBLISHER.EXAMPLE");
            var phone = FirstNonEmpty(_item.SupportPhone, "0900000000");
            var grid = Table();
            Add(grid, HostText.L("Tác giả"), author);
            // When Author is blank, both author and owner resolve to Publisher, so the owner row
            // is hidden; the comparison ignores case.
            if (!string.Equals(owner, author, StringComparison.OrdinalIgnoreCase)) Add(grid, HostText.L("Chủ sở hữu"), owner);
            Add(grid, "Email", email);
            Add(grid, HostText.L("Điện thoại / Zalo"), phone);
            if (!string.IsNullOrWhiteSpace(_item.Website)) Add(grid, "Website", _item.Website.Trim());
            Body.Children.Add(grid);
            // The publisher note appears only when all four of the item's own contact fields are
            // blank, meaning the table may be showing defaults.
            if (string.IsNullOrWhiteSpace(_item.Author) && string.IsNullOrWhiteSpace(_item.Publisher)
                && string.IsNullOrWhiteSpace(_item.EffectiveEmail) && string.IsNullOrWhiteSpace(_item.SupportPhone))
            {
                Body.Children.Add(Note(HostText.L("Module này chưa khai báo liên hệ riêng — đang hiện thông tin của nhà phát hành JaldaTec.")));
            }
        }

        /// <summary>Phần viết tay trên chợ: yêu cầu, cách dùng, giới hạn. Bỏ qua mục trống.</summary>
        private void BuildUsage()
        {
            // AddParagraph skips blank texts, so an item without any of these three writes no
            // headings for them.
            AddParagraph(HostText.L("Yêu cầu để chạy được"), _item.Requirements);
            AddParagraph(HostText.L("Hướng dẫn dùng"), _item.Usage);
            // Limitations get a warning-coloured border to set them apart from the other two
            // sections.
            AddParagraph(HostText.L("Giới hạn đã biết"), _item.Limitations, alarm: true);
        }

        private void AddParagraph(string title, string text, bool alarm = false)
        {
            // A blank text adds neither the heading nor the box.
            if (string.IsNullOrWhiteSpace(text)) return;
            Section(title);
            Body.Children.Add(new Border
            {
                Background = FabDesign.Now("RI.Surface"),
                BorderBrush = FabDesign.Now(alarm ? "RI.Warning" : "RI.Border"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 7, 10, 7),
                Child = new TextBlock { Text = text.Trim(), TextWrapping = TextWrapping.Wrap },
            });
        }

        private static string FirstNonEmpty(params string[] values)
        {
            // Returns the first non-blank value trimmed; for example (" ", " Anh ") gives "Anh",
            // and all-blank input gives a dash.
            foreach (var value in values) if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            return "—";
        }

        /// <summary>
        /// Phiên bản: bản chợ và bản máy đang dùng. Máy đang dùng bản cũ hơn chợ thì dòng
        /// "Bản máy đang dùng" được tô cảnh báo.
        /// </summary>
        private void BuildVersion(string installedVersion)
        {
            Section(HostText.L("Phiên bản"));
            var grid = Table();
            Add(grid, HostText.L("Bản trên chợ"), string.IsNullOrWhiteSpace(_item.Version) ? "—" : _item.Version);
            // Ngày ra lấy theo bản đang là mới nhất; module chưa có bộ phiên bản thì lấy ngày cập nhật.
            var latest = _item.Versions?.FirstOrDefault(v => v.IsCurrent);
            var shownDate = latest?.CreatedAt ?? _item.UpdatedAt;
            Add(grid, HostText.L("Ra lúc"), WhenText(shownDate));
            // When the installed copy is behind the market version, the installed-version row is
            // drawn in bold warning colour.
            var behind = MarketItemText.HasNewerVersion(_item, installedVersion);
            Add(grid, HostText.L("Bản máy đang dùng"),
                string.IsNullOrWhiteSpace(installedVersion) ? HostText.L("chưa cài") : installedVersion, alarm: behind);
            Body.Children.Add(grid);

            BuildVersionPicker();

            // The release notes block is skipped entirely when the item has none.
            if (!string.IsNullOrWhiteSpace(_item.ReleaseNotes))
            {
                Body.Children.Add(new TextBlock
                {
                    Text = HostText.L("Bản mới sửa gì"), Foreground = FabDesign.Now("RI.TextMuted"), Margin = new Thickness(0, 8, 0, 3),
                });
                Body.Children.Add(new Border
                {
                    Background = FabDesign.Now("RI.Surface"),
                    BorderBrush = FabDesign.Now("RI.Border"),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(10, 7, 10, 7),
                    Child = new TextBlock { Text = _item.ReleaseNotes, TextWrapping = TextWrapping.Wrap },
                });
            }
        }

        /// <summary>
        /// Cho khách xem chợ đang có những bản nào, ngày nào ra, và ghim tạm một bản bất kỳ.
        /// Ghim chỉ giữ tới hết phiên Rhino; chọn lại "Tự động" là bỏ ghim.
        /// </summary>
        private ComboBox _picker;
        /// <summary>
        /// Both picker fields are set only when the item offers a version choice, and
        /// RefreshPinNote is only reached from that path.
        /// </summary>
        private TextBlock _pickerNote;
        /// <summary>
        /// Re-evaluated on each read, so it returns a freshly translated label every time.
        /// </summary>
        private static string AutoLabel =>
            HostText.L("Tự động — luôn bản mới nhất");

        private void BuildVersionPicker()
        {
            // Returns before any use of Versions when there is no choice to offer.
            if (!_item.HasVersionChoice) return; // bản đầu, chưa có lịch sử để hiện
            Body.Children.Add(new TextBlock
            {
                Text = HostText.L("Dùng bản nào"), Foreground = FabDesign.Now("RI.TextMuted"),
                Margin = new Thickness(0, 10, 0, 3),
            });
            _picker = new ComboBox { Margin = new Thickness(0, 0, 0, 4) };
            _picker.Padding = new Thickness(6, 4, 6, 4);
            // Index 0 is always the automatic entry, so version i sits at index i + 1; the handler
            // and RefreshPinNote subtract 1 to map back.
            _picker.Items.Add(AutoLabel);
            foreach (var entry in _item.Versions) _picker.Items.Add(entry.ToString());

            _pickerNote = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 0, 0, 2) };

            // Leaves pinned null when this item has no pin in the session map.
            MarketSession.PinnedVersions.TryGetValue(_item.Id, out var pinned);
            // Defaults to automatic; a pinned version not found in the list leaves the selection
            // there, and matching ignores case.
            _picker.SelectedIndex = 0;
            if (!string.IsNullOrWhiteSpace(pinned))
            {
                for (var i = 0; i < _item.Versions.Length; i++)
                {
                    if (string.Equals(_item.Versions[i].Version, pinned, StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: a pin matching Versions[2] selects index 3.
                        _picker.SelectedIndex = i + 1;
                        break;
                    }
                }
            }
            // Subscribed only after the saved pin is restored, so setting SelectedIndex during
            // setup neither rewrites the map nor sends a notification.
            _picker.SelectionChanged += (_, _) =>
            {
                var index = _picker.SelectedIndex;
                // Covers both the automatic entry (0) and no selection (-1); either one removes
                // the pin.
                if (index <= 0)
                {
                    MarketSession.PinnedVersions.Remove(_item.Id);
                }
                else
                {
                    // Stores the version string keyed by item id, replacing any earlier pin for
                    // this item.
                    MarketSession.PinnedVersions[_item.Id] = _item.Versions[index - 1].Version;
                }
                RefreshPinNote();
                // Notification follows the map update so listeners read the new pin.
                MarketSession.NotifyModulesChanged();
            };
            // Sets the note text for the restored selection before the controls are shown.
            RefreshPinNote();
            Body.Children.Add(_picker);
            Body.Children.Add(_pickerNote);
        }

        private void RefreshPinNote()
        {
            var index = _picker.SelectedIndex;
            if (index <= 0)
            {
                _pickerNote.Text = HostText.L("Luôn lấy bản mới nhất trên chợ.");
                _pickerNote.Foreground = FabDesign.Now("RI.TextMuted");
                return;
            }
            var pinned = _item.Versions[index - 1];
            // The release date and the version's notes are appended only in the older-version
            // branch; the session-lifetime sentence is appended in both cases.
            var when = pinned.CreatedAt.HasValue ? string.Format(HostText.L("  (ra {0})"), WhenText(pinned.CreatedAt)) : "";
            _pickerNote.Text = (pinned.IsCurrent
                ? HostText.L("Đang ghim đúng bản mới nhất — có bản mới hơn sẽ KHÔNG tự cập nhật.")
                : HostText.L("Đang ghim bản cũ. Bản mới ra cũng không tự cập nhật, cho tới khi bạn đổi lại.") + when
                  + (string.IsNullOrWhiteSpace(pinned.ReleaseNotes) ? "" : HostText.L("\nBản này: ") + pinned.ReleaseNotes))
                + HostText.L("\nGhim có hiệu lực tới khi đóng Rhino.");
            _pickerNote.Foreground = FabDesign.Now("RI.Warning");
        }

        /// <summary>"04/06/2026 14:05  (11 ngày trước)", theo giờ máy.</summary>
        private static string WhenText(DateTime? utc)
        {
            if (!utc.HasValue) return "—";
            // SpecifyKind treats the stored value as UTC whatever Kind it carries, then converts
            // it to the machine's time zone.
            var local = DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc).ToLocalTime();
            // Example spans: 90 minutes gives "1 giờ trước", 45 days gives "1 tháng trước", 400
            // days gives "1 năm trước".
            var span = DateTime.Now - local;
            string ago;
            if (span.TotalSeconds < 60) ago = HostText.L("vừa xong");
            else if (span.TotalMinutes < 60) ago = string.Format(HostText.L("{0} phút trước"), (int)span.TotalMinutes);
            else if (span.TotalHours < 24) ago = string.Format(HostText.L("{0} giờ trước"), (int)span.TotalHours);
            else if (span.TotalDays < 30) ago = string.Format(HostText.L("{0} ngày trước"), (int)span.TotalDays);
            else if (span.TotalDays < 365) ago = string.Format(HostText.L("{0} tháng trước"), (int)(span.TotalDays / 30)); // ~30 ngày/tháng
            else ago = string.Format(HostText.L("{0} năm trước"), (int)(span.TotalDays / 365));
            // A time in the future gives a negative span, so only the date and time are shown,
            // without the relative part.
            return span.TotalSeconds < 0 ? local.ToString("dd/MM/yyyy HH:mm") : $"{local:dd/MM/yyyy HH:mm}  ({ago})";
        }

        private void BuildTechnical()
        {
            Section(HostText.L("Kỹ thuật"));
            var grid = Table();
            Add(grid, HostText.L("Mã module"), _item.Id);
            Add(grid, HostText.L("Dùng được với"), DocumentScopeMetadata.Display(_item.SupportedDocuments));
            // Divides Size by 1024 and uses invariant grouping; for example 1,536,000 gives "1,500
            // KB", and 0 or less gives a dash.
            Add(grid, HostText.L("Dung lượng"), _item.Size > 0 ? (_item.Size / 1024.0).ToString("N0", CultureInfo.InvariantCulture) + " KB" : "—");
            if (!string.IsNullOrWhiteSpace(_item.Category)) Add(grid, HostText.L("Phân loại"), _item.Category.Trim());
            if (_item.UpdatedAt.HasValue) Add(grid, HostText.L("Cập nhật"), _item.UpdatedAt.Value.ToLocalTime().ToString("dd/MM/yyyy"));
            if (!string.IsNullOrWhiteSpace(_item.Keywords)) Add(grid, HostText.L("Từ khoá"), _item.Keywords.Trim());
            // Joins only the non-blank parts; for example a tab and a button with no group gives
            // "Tab / Button".
            var where = string.Join(" / ", new[] { _item.TabName, _item.GroupPath, _item.ButtonName }.Where(s => !string.IsNullOrWhiteSpace(s)));
            Add(grid, HostText.L("Chỗ đặt nút"), string.IsNullOrWhiteSpace(where) ? "—" : where);
            Body.Children.Add(grid);
        }

        private void Section(string title)
        {
            // The heading style comes from the window's resources under the key "Section".
            Body.Children.Add(new TextBlock { Text = title, Style = (Style)Resources["Section"] });
        }

        private static Grid Table()
        {
            var grid = new Grid();
            // The key column sizes to its text but is at least 150 wide, and the value column
            // takes the remaining width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 150 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            return grid;
        }

        private void Add(Grid g, string key, string value, bool alarm = false)
        {
            // The new row's index equals the current row count, so rows appear in the order Add is
            // called.
            var row = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var k = new TextBlock { Text = key, Style = (Style)Resources["Key"] };
            Grid.SetRow(k, row);
            g.Children.Add(k);
            var v = new TextBlock { Text = value, Style = (Style)Resources["Val"] };
            // Alarm rows use bold warning colour, as the installed-version row does when it is
            // behind.
            if (alarm) { v.Foreground = FabDesign.Now("RI.Warning"); v.FontWeight = FontWeights.SemiBold; }
            Grid.SetRow(v, row);
            Grid.SetColumn(v, 1);
            g.Children.Add(v);
        }

        /// <summary>
        /// Alarm notes use danger colour here, while Add and AddParagraph use warning colour for
        /// their alarms.
        /// </summary>
        private static TextBlock Note(string text, bool alarm = false) => new()
        {
            Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
            Foreground = alarm ? FabDesign.Now("RI.Danger") : FabDesign.Now("RI.TextMuted"),
        };

        private Button TierButton(string title, string hint, PurchaseTier tier, bool enabled)
        {
            // Khối nội dung = dòng to (tên gói) + dòng nhỏ (gợi ý), dòng nhỏ dài thì tự xuống dòng.
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
            stack.Children.Add(new TextBlock
            {
                Text = hint, FontSize = 11, Foreground = FabDesign.Now("RI.TextMuted"), TextWrapping = TextWrapping.Wrap,
            });

            var button = new Button
            {
                Content = stack,
                IsEnabled = enabled,
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 6),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = FabDesign.Now("RI.Surface"),
                BorderBrush = FabDesign.Now("RI.Accent"),
                BorderThickness = new Thickness(1),
            };
            // The tier is stored before DialogResult is set, because setting DialogResult closes
            // the modal and Show reads _selected as soon as ShowDialog returns.
            button.Click += (_, _) =>
            {
                _selected = tier;
                DialogResult = true;
            };
            return button;
        }

        /// <summary>
        /// Closing without a DialogResult makes ShowDialog return false, so Show returns null.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>Mở trang chi tiết cho module. Trả về gói khách bấm ở dưới cùng (null nếu chỉ xem rồi đóng).</summary>
        internal static PurchaseTier Show(MarketItem item, string installedVersion, Window owner)
        {
            // A null item returns null without creating a window.
            if (item == null) return null;
            try
            {
                // Normalizes a null installed version to an empty string before the builders use
                // it.
                var window = new ModuleDetailWindow(item, installedVersion ?? "") { Owner = owner };
                return window.ShowDialog() == true ? window._selected : null;
            }
            catch (Exception exception)
            {
                // Any failure while building or showing the window is logged and reported in a
                // message box, and null is returned so the caller treats it as no selection.
                JaldaTec.Loader.JaldaTecLog.Error("Mở trang chi tiết module lỗi.", exception);
                FabDesign.Message(owner, HostText.L("Không mở được trang chi tiết: ") + exception.Message,
                    "JaldaTec", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }
    }
}
