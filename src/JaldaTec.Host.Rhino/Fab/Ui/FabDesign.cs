using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JaldaTec.Fab.Ui;

/// <summary>
/// Giao diện chung của các cửa sổ/bảng JaldaTec: bảng màu RI.* (giao diện sáng) và vài
/// control dựng sẵn (icon Segoe MDL2, dòng chữ, nút, màn hình trống) tô theo bảng màu đó.
/// </summary>
public static class FabDesign
{
    /// <summary>Kiểu nút của <see cref="PushButton"/>.</summary>
    public enum ButtonKind { Primary, Secondary }

    // Một bộ màu dựng một lần, gộp vào Resources của mọi cửa sổ/bảng gọi Attach.
    private static readonly ResourceDictionary Theme = BuildTheme();

    /// <summary>
    /// Builds the shared RI.* palette once. Every brush is frozen, so one instance can be shared by
    /// every window that calls Attach.
    /// </summary>
    private static ResourceDictionary BuildTheme()
    {
        // Each key here must match the names passed to Themed, Icon and Caption. A key that is
        // missing from every dictionary only falls back to black through Now.
        var colors = new Dictionary<string, string>
        {
            ["RI.Accent"] = "#0A6CBD",
            ["RI.AccentText"] = "#0B4F8A",
            ["RI.Border"] = "#D5DAE0",
            ["RI.Danger"] = "#C42B1C",
            ["RI.DangerSoft"] = "#FDE7E9",
            ["RI.DangerStrong"] = "#A4262C",
            ["RI.OnAccent"] = "#FFFFFF",
            ["RI.Success"] = "#107C10",
            ["RI.Surface"] = "#FFFFFF",
            ["RI.SurfaceAlt"] = "#F3F5F7",
            ["RI.Text"] = "#1F2328",
            ["RI.TextMuted"] = "#5B6470",
            ["RI.TextSubtle"] = "#8A929C",
            ["RI.Warning"] = "#B25E00",
            ["RI.WarningSoft"] = "#FFF4CE",
        };
        var theme = new ResourceDictionary();
        foreach (var (key, hex) in colors)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // A frozen brush cannot be changed afterwards, so it can sit in one dictionary merged
            // into many roots.
            brush.Freeze();
            theme[key] = brush;
        }
        return theme;
    }

    /// <summary>Gộp bảng màu RI.* vào Resources của phần tử gốc (gọi ngay sau InitializeComponent).</summary>
    public static void Attach(FrameworkElement root)
    {
        // Calling Attach twice on the same root adds the palette only once.
        if (!root.Resources.MergedDictionaries.Contains(Theme))
            root.Resources.MergedDictionaries.Add(Theme);
    }

    /// <summary>Màu hiện hành của một khoá: lấy ở Application nếu có, không thì ở bảng màu dựng sẵn.</summary>
    public static Brush Now(string resourceKey) =>
        Application.Current?.TryFindResource(resourceKey) as Brush
        ?? Theme[resourceKey] as Brush
        ?? Brushes.Black;

    /// <summary>Gắn thuộc tính vào khoá màu (đổi theo bảng màu), trả lại chính phần tử.</summary>
    public static T Themed<T>(T element, DependencyProperty property, string resourceKey) where T : FrameworkElement
    {
        // This is a resource reference, not a fixed brush. The colour is looked up through the
        // element's resources, so the element has to be under a root that went through Attach or
        // resolve the key elsewhere.
        element.SetResourceReference(property, resourceKey);
        return element;
    }

    /// <summary>Một ký tự icon Segoe MDL2 Assets tô theo khoá màu.</summary>
    public static FrameworkElement Icon(string glyph, double size, string brushKey) =>
        Themed(new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = size,
            VerticalAlignment = VerticalAlignment.Center,
        }, TextBlock.ForegroundProperty, brushKey);

    /// <summary>Một dòng chữ; wrap = true thì xuống dòng, không thì cắt bằng dấu "…".</summary>
    public static UIElement Caption(string text, double size, bool bold, string brushKey, bool wrap) =>
        Text(text, size, bold, brushKey, wrap);

    /// <summary>
    /// With wrap false the text stays on one line and is cut with "…". With wrap true it wraps and
    /// is never trimmed.
    /// </summary>
    private static TextBlock Text(string text, double size, bool bold, string brushKey, bool wrap) =>
        Themed(new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        }, TextBlock.ForegroundProperty, brushKey);

    /// <summary>Hộp thông báo; có cửa sổ chủ thì gắn vào cửa sổ đó.</summary>
    public static MessageBoxResult Message(Window? owner, string text, string caption, MessageBoxButton buttons, MessageBoxImage image) =>
        owner != null
            ? MessageBox.Show(owner, text, caption, buttons, image)
            : MessageBox.Show(text, caption, buttons, image);

    /// <summary>Màn hình trống ở giữa: icon lớn, tiêu đề, lời giải thích và một nút hành động.</summary>
    public static FrameworkElement EmptyState(string glyph, string title, string text, FrameworkElement action)
    {
        // MaxWidth 320 keeps the centred explanation to a readable width even in a wide panel.
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 320,
            Margin = new Thickness(16),
        };
        var icon = Icon(glyph, 36, "RI.TextSubtle");
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.Margin = new Thickness(0, 0, 0, 10);
        var heading = Text(title, 15, true, "RI.Text", true);
        heading.TextAlignment = TextAlignment.Center;
        var body = Text(text, 12, false, "RI.TextMuted", true);
        body.TextAlignment = TextAlignment.Center;
        body.Margin = new Thickness(0, 6, 0, 14);
        // The caller's action control is re-centred here, which overrides any HorizontalAlignment
        // it already had.
        action.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(icon);
        panel.Children.Add(heading);
        panel.Children.Add(body);
        panel.Children.Add(action);
        return panel;
    }

    /// <summary>Nút có icon và chữ.</summary>
    public static FrameworkElement PushButton(string text, Action onClick, ButtonKind kind, string glyph, string? tooltip)
    {
        // Primary: nền màu nhấn, chữ trắng; Secondary: nút thường, icon màu chữ phụ.
        var primary = kind == ButtonKind.Primary;
        // The icon and label go side by side inside one content panel. The icon has a 6 px right
        // margin as the gap.
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = Icon(glyph, primary ? 13 : 12, primary ? "RI.OnAccent" : "RI.TextMuted");
        icon.Margin = new Thickness(0, 0, 6, 0);
        content.Children.Add(icon);
        content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        var button = new Button
        {
            Content = content,
            Padding = primary ? new Thickness(14, 6, 14, 6) : new Thickness(10, 4, 10, 4),
            ToolTip = tooltip,
        };
        // Only Primary is recoloured and loses its border. Secondary keeps the default button
        // background and foreground, and only its icon uses RI.TextMuted.
        if (primary)
        {
            button.BorderThickness = new Thickness(0);
            Themed(Themed(button, Control.BackgroundProperty, "RI.Accent"), Control.ForegroundProperty, "RI.OnAccent");
        }
        // The handler ignores sender and args and calls onClick once per Click.
        button.Click += (_, _) => onClick();
        return button;
    }
}
