/*
 * Builds the visual pieces for browsing catalog items: single cards in poster, wide or ranked
 * form, horizontal rails of cards, wrapping poster grids and a looping spinner. Row creates one
 * card per item through Card, numbering them from 1, puts them in a ScrollViewer with hidden
 * scrollbars and overlays edge fades and arrow buttons. Their visibility is recomputed on every
 * scroll, resize and mouse enter or leave. The arrows move the rail through Smooth, which animates
 * the offset frame by frame. PosterGrid reuses Card in poster form, and Ring is a separate control
 * whose animations start when it is constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ElriLor.Windows.Models;
using ElriLor.Windows.Services;

namespace ElriLor.Windows.UI;

/// <summary>
/// Nothing is cached here: each call builds a fresh element tree whose handlers capture the item
/// passed in.
/// </summary>
public static class Cards
{
    public const double PosterW = 190, PosterH = 285;
    public const double WideW = 420, WideH = 236;

    /// <summary>
    /// Returns the StackPanel wrapper rather than the card grid, so a caller that sets Margin, as
    /// PosterGrid does, replaces the default 16-pixel right gap. The rank value is drawn only for
    /// CardKind.Rank; other kinds ignore it.
    /// </summary>
    public static FrameworkElement Card(CatalogItem t, CardKind kind, int rank = 0)
    {
        bool wide = kind == CardKind.Wide;
        // Any kind other than Wide, Rank included, takes the poster dimensions.
        double w = wide ? WideW : PosterW, h = wide ? WideH : PosterH;
        var border = new Border { Width = w, Height = h, CornerRadius = new CornerRadius(14) };
        // Wide cards lead with Art and pass PosterArt second, while other cards lead with
        // PosterArt and pass Backdrop; the size argument is 1.6 times the card width, so 304 for
        // posters and 672 for wide cards.
        Images.Paint(border, wide ? t.Art : t.PosterArt, (int)(w * 1.6), wide ? t.PosterArt : t.Backdrop, t.Name);

        // This 2-pixel outline starts transparent and is added to root last, so it lies above the
        // image, captions and badges; it is the element handed to Ui.Hover along with root.
        var inner = new Border
        {
            Width = w, Height = h, CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(2), BorderBrush = Brushes.Transparent
        };

        var root = new Grid { Width = w, Height = h };
        root.Children.Add(border);
        if (wide)
        {
            // The overlay ignores hit testing so clicks still reach root beneath it.
            root.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(14), Background = Ui.Scrim(0, 0.95), IsHitTestVisible = false,
            });
            var cap = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(14, 0, 14, 12) };
            cap.Children.Add(Ui.Text(t.Name, 17, "Text", FontWeights.Bold));
            // With an episode tag the subtitle joins the tag and progress text with a middle dot;
            // otherwise it shows the progress text when there is progress and the meta text when
            // there is not.
            cap.Children.Add(Ui.Text(t.EpisodeTag.Length > 0 ? $"{t.EpisodeTag}  ·  {t.ProgressText}" : t.HasProgress ? t.ProgressText : t.Meta, 12, "Soft"));
            if (t.ShowProgress)
            {
                var bar = new Grid { Height = 4, Margin = new Thickness(0, 8, 0, 0) };
                bar.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)), CornerRadius = new CornerRadius(2) });
                // The fill spans the card width minus the caption's two 14-pixel margins: on a 420
                // card at Progress 0.5 that is 392 times 0.5, 196 pixels, and zero progress still
                // shows a 4-pixel stub.
                bar.Children.Add(new Border { Background = Ui.GetBrush("Gold"), CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left, Width = Math.Max(4, (w - 28) * t.Progress) });
                cap.Children.Add(bar);
            }
            root.Children.Add(cap);
        }
        else if (t.RatingText.Length > 0)
        {
            // Only non-wide cards with a rating get this top-right chip; wide cards never show the
            // rating.
            root.Children.Add(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(10), Background = new SolidColorBrush(Color.FromArgb(200, 5, 6, 8)),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(7, 3, 7, 4),
                Child = new TextBlock { Text = t.RatingText, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Ui.GetBrush("Gold") }
            });
        }
        if (t.IsNew && !wide)
            root.Children.Add(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(10), Child = Ui.Badge("NEW", Ui.GetBrush("Gold"), Ui.GetBrush("GoldInk"))
            });
        root.Children.Add(inner);

        var wrap = new StackPanel { Width = w, Margin = new Thickness(0, 0, 16, 0), Background = Brushes.Transparent };
        // Rank cards put the number in a fixed 70-pixel column to the left of the card.
        if (kind == CardKind.Rank)
        {
            var outer = new Grid();
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The negative right and bottom margins push the 150-point italic numeral 18 pixels
            // into the card column and 26 below the row, so it overlaps the poster's lower-left
            // corner.
            var numText = new TextBlock
            {
                Text = rank.ToString(), FontFamily = Ui.DisplayFont, FontWeight = FontWeights.ExtraBold,
                FontStyle = FontStyles.Italic, FontSize = 150,
                VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, -18, -26),
                Foreground = new LinearGradientBrush(Color.FromRgb(255, 227, 163), Color.FromRgb(138, 99, 42), 90),
            };

            Grid.SetColumn(root, 1);
            outer.Children.Add(numText);
            outer.Children.Add(root);

            // Widens the wrapper by the number column, so a ranked poster is 190 plus 70, 260
            // pixels.
            wrap.Width = w + 70;
            wrap.Children.Add(outer);
        }
        else
        {
            wrap.Children.Add(root);
        }
        // For rank cards the 70-pixel left margin lines the name and meta up under the card rather
        // than under the numeral.
        if (!wide)
        {
            wrap.Children.Add(new TextBlock { Text = t.Name, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.GetBrush("Text"),
                Margin = new Thickness(kind == CardKind.Rank ? 70 : 0, 10, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            wrap.Children.Add(new TextBlock { Text = t.ShortMeta, FontSize = 12, Foreground = Ui.GetBrush("Muted"),
                Margin = new Thickness(kind == CardKind.Rank ? 70 : 0, 2, 0, 0) });
        }
        Ui.Hover(root, inner);
        // Clicks are handled on root only, so the text below and the rank numeral do not open the
        // title; the keyboard path goes through the focusable wrapper instead.
        root.MouseLeftButtonUp += (_, _) => Nav.OpenTitle(t);
        wrap.Focusable = true;
        wrap.KeyDown += (_, e) => { if (e.Key == Key.Enter) Nav.OpenTitle(t); };
        return wrap;
    }

    /// <summary>
    /// Takes the first character of each of the first two space-separated words, upper-cased: "the
    /// dark knight" gives "TD". An empty or all-space string gives an empty result.
    /// </summary>
    public static string Initials(string s) =>
        string.Concat(s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => char.ToUpperInvariant(p[0])));

    /// <summary>Horizontal rail with arrows that appear on hover and fade at both ends.</summary>
    public static FrameworkElement Row(string header, IList<CatalogItem> items, CardKind kind, Func<Task>? seeAll = null)
    {
        var outer = new StackPanel { Margin = new Thickness(0, 0, 0, 34) };

        var head = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 14) };
        head.Children.Add(Ui.Section(header));
        // The button appears only when a seeAll callback is given, and it docks right because
        // LastChildFill is off.
        if (seeAll != null)
        {
            var btn = Ui.Flat("See all", seeAll, "\uE76C");
            btn.Height = 34; btn.FontSize = 13;
            DockPanel.SetDock(btn, Dock.Right);
            head.Children.Add(btn);
        }
        outer.Children.Add(head);

        var track = new StackPanel { Orientation = Orientation.Horizontal };
        // Every card gets rank i + 1, so the first item is 1; only Rank cards display it.
        for (int i = 0; i < items.Count; i++) track.Children.Add(Card(items[i], kind, i + 1));

        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = track,
            Padding = new Thickness(14, 20, 14, 20), Margin = new Thickness(-14, -20, -14, -20) // room for card lift
        };
        Ui.ForwardWheel(scroller);

        var container = new Grid();
        container.Children.Add(scroller);
        // Fades and arrows are added after the scroller so they draw above it in the same grid
        // cell.
        var fadeL = BuildFade(false); var fadeR = BuildFade(true);
        container.Children.Add(fadeL); container.Children.Add(fadeR);

        var left = BuildArrow("\uE76B", -1); var right = BuildArrow("\uE76C", 1);
        container.Children.Add(left); container.Children.Add(right);

        // Shows each arrow and fade only when content extends past that edge, with a one-pixel
        // tolerance so rounding at either end does not leave them visible. Arrows sit at 0.7
        // opacity until the pointer is over the rail, and hidden arrows stop taking clicks.
        void UpdateNavigation()
        {
            bool moreL = scroller.HorizontalOffset > 1, moreR = scroller.HorizontalOffset < scroller.ScrollableWidth - 1;
            double show = container.IsMouseOver ? 1 : 0.7;
            left.Opacity = moreL ? show : 0; left.IsHitTestVisible = moreL;
            right.Opacity = moreR ? show : 0; right.IsHitTestVisible = moreR;
            fadeL.Opacity = moreL ? 1 : 0; fadeR.Opacity = moreR ? 1 : 0;
        }

        container.MouseEnter += (_, _) => UpdateNavigation();
        container.MouseLeave += (_, _) => UpdateNavigation();
        scroller.ScrollChanged += (_, _) => UpdateNavigation();
        // Resizing changes ScrollableWidth, so the arrows are updated even when the offset has not
        // moved.
        scroller.SizeChanged += (_, _) => UpdateNavigation();

        outer.Children.Add(container);
        return outer;

        // BuildFade and BuildArrow are local functions, so they can be called above their
        // declarations and capture kind and scroller.
        Border BuildFade(bool right)
        {
            // The right fade runs left to right and the left fade right to left, so in both cases
            // the opaque end meets the rail's outer edge.
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(right ? 0 : 1, 0), EndPoint = new Point(right ? 1 : 0, 0)
            };
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 5, 6, 8), 0));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(235, 5, 6, 8), 1));
            brush.Freeze();
            // For non-wide rails the bottom 44 pixels, where card titles sit, stay uncovered; the
            // -2 outer margin pushes the fade slightly past the edge.
            return new Border
            {
                Width = 110, Background = brush, IsHitTestVisible = false, Opacity = 0,
                HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Margin = new Thickness(right ? 0 : -2, 0, right ? -2 : 0, kind == CardKind.Wide ? 0 : 44)
            };
        }
        Button BuildArrow(string glyph, int dir)
        {
            // For non-wide rails the 40-pixel bottom margin centres the arrow on the images rather
            // than on the whole card with its text; the -10 outer margin lets it overhang the
            // edge.
            var b = new Button
            {
                Style = Ui.GetStyle("Ghost"), Width = 46, Height = 46, Padding = new Thickness(0), Opacity = 0, IsHitTestVisible = false,
                Content = new TextBlock { Text = glyph, FontFamily = Ui.Icons, FontSize = 16 },
                HorizontalAlignment = dir < 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromArgb(230, 16, 17, 21)),
                Margin = new Thickness(dir < 0 ? -10 : 0, 0, dir > 0 ? -10 : 0, kind == CardKind.Wide ? 0 : 40)
            };
            // Each click moves 80 percent of the visible width but at least 400 pixels: a
            // 1000-pixel viewport moves 800, a 300-pixel one moves 400.
            b.Click += (_, _) => Smooth(scroller, scroller.HorizontalOffset + dir * Math.Max(400, scroller.ViewportWidth * 0.8));
            return b;
        }
    }

    /// <summary>
    /// Animates on the render loop because ScrollViewer.HorizontalOffset is read-only and can only
    /// be moved through ScrollToHorizontalOffset.
    /// </summary>
    public static void Smooth(ScrollViewer sv, double to)
    {
        to = Math.Clamp(to, 0, sv.ScrollableWidth);
        double from = sv.HorizontalOffset;
        var start = DateTime.Now;
        // The handler is declared before it is assigned so the lambda can refer to itself and
        // unsubscribe.
        EventHandler? tick = null;
        tick = (_, _) =>
        {
            double t = Math.Min(1, (DateTime.Now - start).TotalMilliseconds / 380.0);
            // Cubic ease-out: at t = 0.5 the offset has covered 1 - 0.5³, or 87.5 percent, of the
            // distance.
            double eased = 1 - Math.Pow(1 - t, 3);
            sv.ScrollToHorizontalOffset(from + (to - from) * eased);
            // Once time is up, the final frame lands exactly on the target and the handler removes
            // itself.
            if (t >= 1) CompositionTarget.Rendering -= tick;
        };
        CompositionTarget.Rendering += tick;
    }

    public static WrapPanel PosterGrid(IEnumerable<CatalogItem> items)
    {
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var t in items)
        {
            var c = Card(t, CardKind.Poster);
            // Overrides the wrapper's default right margin and adds spacing between grid rows.
            c.Margin = new Thickness(0, 0, 18, 26);
            wrap.Children.Add(c);
        }
        return wrap;
    }
}

/// <summary>Indeterminate gold arc spinner.</summary>
public sealed class Ring : Grid
{
    public Ring(double size = 64, bool glyph = true)
    {
        Width = size; Height = size;
        // The stroke is one eighteenth of the size but at least 3 pixels, so a 64-pixel ring gets
        // about 3.56.
        double t = Math.Max(3, size / 18);
        Children.Add(new System.Windows.Shapes.Ellipse
        {
            Stroke = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), StrokeThickness = t
        });
        // The radius subtracts half the stroke so the stroke stays inside the size-by-size box.
        double r = size / 2 - t / 2;
        // Draws a clockwise quarter circle from top centre to right centre, with the gradient
        // fading it toward its start. Invariant formatting keeps decimal points as dots, so
        // Geometry.Parse reads them under any culture.
        var arc = new System.Windows.Shapes.Path
        {
            Stroke = new LinearGradientBrush(Color.FromArgb(0, 242, 184, 75), Color.FromRgb(242, 184, 75), 0),
            StrokeThickness = t, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Data = Geometry.Parse(FormattableString.Invariant($"M {size / 2},{t / 2} A {r},{r} 0 0 1 {size - t / 2},{size / 2}")),
            RenderTransformOrigin = new Point(0.5, 0.5)
        };
        // The 0.5,0.5 origin spins the arc about its centre, one full turn every 1.1 seconds.
        arc.RenderTransform = new RotateTransform();
        ((RotateTransform)arc.RenderTransform).BeginAnimation(RotateTransform.AngleProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(1100))
            { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        Children.Add(arc);

        // the little play triangle inside
        var tri = new System.Windows.Shapes.Path
        {
            Fill = Ui.GetBrush("Gold"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(size * 0.06, 0, 0, 0),
            Data = Geometry.Parse(FormattableString.Invariant($"M 0,0 L {size * 0.26},{size * 0.15} L 0,{size * 0.3} Z"))
        };
        // The triangle is 0.26 of the size wide and 0.3 tall, nudged right by 0.06 of the size.
        // Its opacity pulses between 0.45 and 1, taking 760 milliseconds each way.
        tri.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0.45, 1, TimeSpan.FromMilliseconds(760))
            { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        if (glyph) Children.Add(tri);
    }
}
