/*
 * Reads the app's brushes and styles from the application resources and builds the WPF text
 * blocks, buttons, panels, placeholders, gradient brushes and pointer or wheel behaviours that
 * pages put together. Buttons from Make hold a horizontal panel of exactly two TextBlocks, icon
 * then label, which Label and Glyph later find by position and rewrite, and Fit then hides
 * whichever part is empty. Scrim and SideScrim need the "Bg" resource to be a SolidColorBrush,
 * because they take its colour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ElriLor.Windows.UI;

/// <summary>Look-ups of the app's resources (App.xaml) and the small builders every page uses.</summary>
public static class Ui
{
    /// <summary>
    /// The resource is cast to the asked type, so a resource of another type under this key throws
    /// InvalidCastException.
    /// </summary>
    public static Brush GetBrush(string key) => (Brush)Application.Current.Resources[key];
    public static Brush B(string key) => GetBrush(key);
    public static Style GetStyle(string key) => (Style)Application.Current.Resources[key];
    public static Style S(string key) => GetStyle(key);

    /// <summary>
    /// WPF tries the comma-separated families in order, so the second one serves where the first is
    /// not installed.
    /// </summary>
    public static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    public static readonly FontFamily DisplayFont = new("Segoe UI Variable Display, Segoe UI");

    // ── text ──

    public static TextBlock Text(string text = "", double size = 14, string color = "Text", FontWeight? weight = null,
        bool wrap = false, bool italic = false) => new()
    {
        Text = text, FontSize = size, Foreground = B(color), FontWeight = weight ?? FontWeights.Normal,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
    };

    public static TextBlock Display(string text, double size = 44) => new()
    {
        Text = text, FontSize = size, FontFamily = DisplayFont, FontWeight = FontWeights.ExtraBold,
        Foreground = B("Text"), TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// ToUpperInvariant keeps the capitals the same whatever the user's culture is.
    /// </summary>
    public static TextBlock Eyebrow(string text, string color = "Gold") =>
        Text(text.ToUpperInvariant(), 12, color, FontWeights.Bold);

    /// <summary>
    /// Builds on Text, then swaps in the display family and adds a 12-unit bottom margin that
    /// separates the heading from what follows it.
    /// </summary>
    public static TextBlock Section(string text)
    {
        var t = Text(text, 24, "Text", FontWeights.Bold);
        t.FontFamily = DisplayFont;
        t.Margin = new Thickness(0, 0, 0, 12);
        return t;
    }

    /// <summary>
    /// Centred vertically so a glyph lines up with text beside it in a row.
    /// </summary>
    public static TextBlock Icon(string glyph, double size, string color)
    {
        var t = Text(glyph, size, color);
        t.FontFamily = Icons;
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    // ── buttons ──

    public static Button Primary(string label, Func<Task> click, string? icon = null) => Make("Primary", label, click, icon);
    public static Button Ghost(string label, Func<Task> click, string? icon = null) => Make("Ghost", label, click, icon);
    public static Button Flat(string label, Func<Task> click, string? icon = null) => Make("Flat", label, click, icon);
    public static Button Chip(string label, Func<Task> click) => Make("Chip", label, click, null);

    /// <summary>A button's content is an icon and a label side by side; Label and Glyph change them.</summary>
    private static Button Make(string style, string label, Func<Task> click, string? icon)
    {
        // The glyph must be added before the text: Label and Glyph match the children as [icon,
        // label] by position.
        var glyph = new TextBlock { FontFamily = Icons, FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var b = new Button
        {
            Style = S(style),
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { glyph, text } },
        };
        Glyph(b, icon ?? "");
        Label(b, label);
        b.Click += async (_, _) => await click();
        return b;
    }

    public static void Label(Button b, string text)
    {
        // The list pattern needs exactly two TextBlock children. Any other content makes this call
        // do nothing, and so does Glyph's.
        if (b.Content is not Panel { Children: [TextBlock icon, TextBlock label] }) return;
        label.Text = text;
        Fit(icon, label);
    }

    public static void Glyph(Button b, string glyph)
    {
        if (b.Content is not Panel { Children: [TextBlock icon, TextBlock label] }) return;
        icon.Text = glyph;
        Fit(icon, label);
    }

    /// <summary>An empty icon or label takes no room, and the gap between them shows only when both do.</summary>
    private static void Fit(TextBlock icon, TextBlock label)
    {
        icon.Visibility = icon.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        label.Visibility = label.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        icon.Margin = new Thickness(0, 0, label.Text.Length > 0 ? 8 : 0, 0);
    }

    // ── layout and decoration ──

    /// <summary>A horizontal panel that puts gap between its children.</summary>
    public static StackPanel Row(double gap, params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        for (int i = 0; i < children.Length; i++)
        {
            // The gap is added to each later child's own left margin, and the element's Margin is
            // changed in place. With gap 12 and children a, b, c, b and c each gain 12 on the
            // left. A child that is not a FrameworkElement gets no gap.
            if (i > 0 && children[i] is FrameworkElement fe)
                fe.Margin = new Thickness(fe.Margin.Left + gap, fe.Margin.Top, fe.Margin.Right, fe.Margin.Bottom);
            row.Children.Add(children[i]);
        }
        return row;
    }

    public static Border Badge(string text, Brush bg, Brush fg) => new()
    {
        Background = bg, CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 3, 8, 3),
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = fg },
    };

    /// <summary>
    /// A radius of 999 rounds the ends fully at any height. The right and bottom margins space
    /// pills that sit next to each other.
    /// </summary>
    public static Border Pill(string text, string bgKey, string fgKey) => new()
    {
        Background = B(bgKey), BorderBrush = B("Line2"), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(999), Padding = new Thickness(12, 5, 12, 6), Margin = new Thickness(0, 0, 8, 8),
        Child = Text(text, 13, fgKey, FontWeights.SemiBold),
    };

    public static Border Skeleton(double w, double h, double radius) => new()
    {
        Width = w, Height = h, CornerRadius = new CornerRadius(radius), Background = Loading(),
    };

    public static FrameworkElement SkeletonCard(double w, double h)
    {
        var card = new StackPanel { Width = w };
        card.Children.Add(Skeleton(w, h, 14));
        card.Children.Add(Skeleton(w * 0.8, 14, 6).Set(s => { s.HorizontalAlignment = HorizontalAlignment.Left; s.Margin = new Thickness(0, 12, 0, 0); }));
        card.Children.Add(Skeleton(w * 0.5, 12, 6).Set(s => { s.HorizontalAlignment = HorizontalAlignment.Left; s.Margin = new Thickness(0, 8, 0, 0); }));
        return card;
    }

    /// <summary>What fills a picture or a placeholder while it loads.</summary>
    public static Brush Loading() => B("Raised");

    /// <summary>Top to bottom: clear at offset from, the page colour at offset to.</summary>
    public static Brush Scrim(double from, double to = 1)
    {
        // The clear stop keeps Bg's own red, green and blue with alpha 0, so the fade stays in the
        // page's hue. Freeze makes the brush unchangeable so it can be shared. Scrim(0.5) is clear
        // down to halfway, then darkens to solid Bg at the bottom.
        var bg = ((SolidColorBrush)B("Bg")).Color;
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, bg.R, bg.G, bg.B), from));
        brush.GradientStops.Add(new GradientStop(bg, to));
        brush.Freeze();
        return brush;
    }

    /// <summary>Left to right: the page colour behind the copy, clear past the middle.</summary>
    public static Brush SideScrim()
    {
        var bg = ((SolidColorBrush)B("Bg")).Color;
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        // Alpha 235 of 255 keeps the left edge nearly opaque behind the copy. The gradient is
        // fully clear from 65% of the width onwards.
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(235, bg.R, bg.G, bg.B), 0));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, bg.R, bg.G, bg.B), 0.65));
        brush.Freeze();
        return brush;
    }

    // ── behaviour ──

    public static void FadeIn(UIElement e, double ms) =>
        e.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(ms)));

    /// <summary>Lifts a card and outlines it in gold while the pointer is over it.</summary>
    public static void Hover(FrameworkElement card, Border outline)
    {
        // Each card gets its own transform, which replaces any RenderTransform it had. The
        // animations give no start value, so leaving mid-lift runs back from wherever the card is.
        var lift = new TranslateTransform();
        card.RenderTransform = lift;
        card.Cursor = Cursors.Hand;
        card.MouseEnter += (_, _) =>
        {
            outline.BorderBrush = B("Gold");
            lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-6, TimeSpan.FromMilliseconds(160)));
        };
        card.MouseLeave += (_, _) =>
        {
            outline.BorderBrush = Brushes.Transparent;
            lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(160)));
        };
    }

    /// <summary>A horizontal rail hands the mouse wheel on to the page that scrolls vertically.</summary>
    public static void ForwardWheel(ScrollViewer sv) => sv.PreviewMouseWheel += (_, e) =>
    {
        // An event that is already handled is left alone. This one is marked handled so the rail's
        // own ScrollViewer does not consume it. A fresh bubbling MouseWheel event, with the same
        // delta, is then raised on the visual parent so the vertical scroller above can take it.
        if (e.Handled || VisualTreeHelper.GetParent(sv) is not UIElement parent) return;
        e.Handled = true;
        parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent, Source = sv });
    };

    /// <summary>Scrolls the page's first scroll area back to its top.</summary>
    public static void ScrollTop(DependencyObject page) => FirstScroller(page)?.ScrollToTop();

    /// <summary>
    /// Depth-first in visual-tree order, so the first ScrollViewer met wins, with e itself checked
    /// first. Before the page's visual tree exists nothing is found, and ScrollTop does nothing.
    /// </summary>
    private static ScrollViewer? FirstScroller(DependencyObject e)
    {
        if (e is ScrollViewer sv) return sv;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(e); i++)
            if (FirstScroller(VisualTreeHelper.GetChild(e, i)) is { } found) return found;
        return null;
    }

    /// <summary>
    /// Runs the action on the element and returns that same element, so SkeletonCard can set
    /// properties inside an expression.
    /// </summary>
    public static T Set<T>(this T e, Action<T> set) { set(e); return e; }
}
