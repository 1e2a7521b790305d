using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;
using ElriLor.Windows.UI;
using static ElriLor.Windows.UI.Ui;

namespace ElriLor.Windows.Pages;

/// <summary>
/// A title's trailer, full-bleed like the player: the embed page that plays muted behind the title
/// header, here with its sound and controls, in the player's shared WebView2 environment.
/// </summary>
public sealed class TrailerPage : PageBase
{
    public override bool FullBleed => true;
    public override string Key => "trailer:" + key;
    /// <summary>Hidden stops playback, so coming back starts the trailer again.</summary>
    protected override bool ReloadOnShow => true;

    private readonly string key;
    private readonly WebView2 web = new() { DefaultBackgroundColor = System.Drawing.Color.Black };

    public TrailerPage(string key, string title)
    {
        this.key = key;
        var back = Flat("", () => { Nav.Back(); return Task.CompletedTask; }, "\uE72B");
        var bar = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(back, Dock.Left);
        bar.Children.Add(back);
        bar.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0),
            Children = { Text(title, 17, "Text", FontWeights.Bold), Text("Trailer", 13, "Muted") },
        });
        var top = new Border
        {
            Child = bar, Background = GetBrush("Bg"), Padding = new Thickness(12, 10, 16, 10),
            BorderBrush = GetBrush("Line"), BorderThickness = new Thickness(0, 0, 0, 1),
        };

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(top);
        Grid.SetRow(web, 1);
        root.Children.Add(web);
        Background = Brushes.Black;
        Body = root;
    }

    protected override async Task LoadAsync()
    {
        if (web.CoreWebView2 is null)
        {
            await web.EnsureCoreWebView2Async(await PlayerPage.SharedEnv());
            web.CoreWebView2!.Settings.AreDefaultContextMenusEnabled = false;
            // Links in the embed never open windows of their own.
            web.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
        }
        web.CoreWebView2!.Navigate("https://trailers.example/web/trailer_embed.php?key=" + Uri.EscapeDataString(key));
    }

    public override void Hidden()
    {
        try { web.CoreWebView2?.Navigate("about:blank"); }
        catch { }
    }
}
