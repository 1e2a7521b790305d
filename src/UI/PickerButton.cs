/*
 * Shows a chip-styled button with a label, the current value or the all-label when the value is
 * empty, and a chevron; each click builds a new popup. On open the popup reads the option list
 * from the values callback. It lays out an all chip followed by a uniform grid of one chip per
 * value, and it can add counts from the Count callback. Picking a chip closes the popup, stores
 * the value through Set and reports it through picked; an empty string stands for no filter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ElriLor.Windows.UI;

/// <summary>Top-bar dropdown that picks one filter value from a grid of chips.</summary>
public sealed class PickerButton : Button
{
    readonly string label, allLabel;
    /// <summary>
    /// A callback rather than a list, so options are read fresh each time the popup opens.
    /// </summary>
    readonly Func<List<string>> values;
    readonly Action<string> picked;
    readonly int columns;
    public string Value { get; private set; } = "";
    /// <summary>
    /// Returns a count for a value, or null for no badge; a count of 0 disables that chip.
    /// </summary>
    public Func<string, int?>? Count { get; set; }
    readonly TextBlock valueText = new()
    {
        FontWeight = FontWeights.Bold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center,
    };

    public PickerButton(string label, string allLabel, int columns,
        Func<List<string>> values, Action<string> picked)
    {
        this.label = label;
        this.allLabel = allLabel;
        this.columns = columns;
        this.values = values;
        this.picked = picked;
        Style = Ui.S("Chip");
        Height = 44; MinWidth = 170;
        Padding = new Thickness(14, 0, 12, 0);
        HorizontalContentAlignment = HorizontalAlignment.Left;

        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = label.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.Bold,
            Foreground = Ui.B("Muted"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        });
        panel.Children.Add(valueText);
        panel.Children.Add(new TextBlock
        {
            Text = "\uE70D", FontFamily = Ui.Icons, FontSize = 11, Foreground = Ui.B("Gold"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 1, 0, 0),
        });
        Content = panel;
        // Starts in the unfiltered state, showing allLabel.
        Set("");
        Click += (_, _) => Open();
    }

    public void Set(string v)
    {
        Value = v;
        valueText.Text = v.Length == 0 ? allLabel : v;
        // Empty value shows allLabel in the normal text brush; any chosen value shows in gold.
        valueText.Foreground = Ui.B(v.Length == 0 ? "Text" : "Gold");
    }

    void Open()
    {
        var values = this.values();
        var pop = new Popup
        {
            PlacementTarget = this, Placement = PlacementMode.Bottom, VerticalOffset = 8,
            StaysOpen = false, AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade,
        };
        var card = new Border
        {
            Width = columns == 4 ? 460 : 480,
            Background = Ui.B("Surface"), BorderBrush = Ui.B("Line2"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18), Padding = new Thickness(20, 18, 20, 18),
            Margin = new Thickness(0, 0, 20, 20),
            Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 12, Opacity = 0.6, Color = Colors.Black },
        };
        TextElement.SetForeground(card, Ui.B("Text"));
        var stack = new StackPanel();
        stack.Children.Add(Ui.Eyebrow("Filter", "Gold"));
        stack.Children.Add(Ui.Display(label, 32));
        // A column count of 4 is labelled as years, any other as genres.
        stack.Children.Add(Ui.Text($"{values.Count} {(columns == 4 ? "years" : "genres")}" +
            (Value.Length > 0 ? $"  ·  {Value} selected" : ""), 13, "Muted"));

        var grid = new UniformGrid { Columns = columns, Margin = new Thickness(-5, 14, -5, 0) };
        Button Chip(string text, string v)
        {
            var active = v == Value;
            // The all chip has an empty value and so never gets a count badge.
            var n = v.Length > 0 ? Count?.Invoke(v) : null;
            var content = n is null ? (object)text : new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock
                    {
                        Text = n >= 1000 ? $"{n / 1000d:0.#}k" : n.ToString(), FontSize = 11, Opacity = 0.6,
                        Margin = new Thickness(7, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            };
            var b = new Button
            {
                Style = Ui.S(active ? "Primary" : "Chip"),
                Content = content,
                Height = 44, Margin = new Thickness(5), Padding = new Thickness(8, 0, 8, 0),
                FontWeight = FontWeights.Bold,
                IsEnabled = active || !(n is 0),
            };
            if (n is 0 && !active) b.ToolTip = "No titles here yet";
            // Disabled buttons hide tooltips by default; this lets the empty hint appear.
            ToolTipService.SetShowOnDisabled(b, true);
            // The popup closes before Set and picked run, so the callback sees the new Value with
            // the popup already gone.
            b.Click += (_, _) => { pop.IsOpen = false; Set(v); picked(v); };
            return b;
        }
        var all = Chip(allLabel, "");
        // The all chip sits above the grid rather than inside it, with its own top margin.
        all.Margin = new Thickness(0, 14, 0, 0);
        stack.Children.Add(all);
        foreach (var v in values) grid.Children.Add(Chip(v, v));
        // The grid scrolls once its height passes 380.
        stack.Children.Add(new ScrollViewer { Content = grid, MaxHeight = 380, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        card.Child = stack;
        pop.Child = card;
        pop.IsOpen = true;
    }
}
