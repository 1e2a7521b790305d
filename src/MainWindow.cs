/*
 * Builds the main window entirely in code: a sidebar of tab rows and an account footer beside a
 * content area that holds one page at a time, with a toast and update overlays layered above.
 * SelectTab creates and caches root pages. Show and GoBack put pages on screen through Mount and
 * keep a back-stack, while Replace swaps the visible page without touching history. Full screen
 * can be toggled from keys, from pages and from Mount, and a generation counter lets only the
 * newest exit-hint timer act. On load the window boots the API, selects Home and checks for
 * updates, and its position is read from and written to a small text file between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ElriLor.Windows.Pages;
using ElriLor.Windows.Services;
using ElriLor.Windows.UI;

namespace ElriLor.Windows;

/// <summary>
/// Holds all navigation state itself; pages reach it through Nav.Window, which the constructor
/// points at this instance.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Viewport for the page on screen; it is cleared before each page is added, so it holds at
    /// most one page.
    /// </summary>
    private readonly Grid content = new();
    private readonly Border sidebar;
    private readonly StackPanel navList = new();
    /// <summary>
    /// Sidebar rows by tab key, filled by AddNav; PaintNav walks every entry to restyle the rows.
    /// </summary>
    private readonly Dictionary<string, Border> navItems = new();
    /// <summary>
    /// Root pages created by SelectTab and kept so that reselecting a tab returns the same
    /// instance; OnAccountChanged removes "library" and "home" so they are rebuilt.
    /// </summary>
    private readonly Dictionary<string, PageBase> tabs = new();
    /// <summary>
    /// Pages covered by Show(root: false), most recent on top; cleared whenever a root tab is
    /// shown.
    /// </summary>
    private readonly Stack<PageBase> history = new();
    /// <summary>
    /// Page on screen, or null before the first Show.
    /// </summary>
    private PageBase? current;
    /// <summary>
    /// Key of the highlighted tab; empty means none, which GoBack uses to get past SelectTab's
    /// same-tab shortcut.
    /// </summary>
    private string selected = "";
    /// <summary>
    /// Root grid, kept so the update card and update block can be added to it and removed from it
    /// later.
    /// </summary>
    private Grid? shellGrid;

    /// <summary>
    /// Overlay spanning both columns at the bottom; it starts at opacity 0 and ignores hit-testing,
    /// so it never blocks clicks on what lies beneath it.
    /// </summary>
    private readonly Border toast;
    private readonly TextBlock toastText = new() { Foreground = Brushes.White, FontSize = 14, FontWeight = FontWeights.SemiBold };

    private readonly TextBlock userLine = new() { FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };

    private readonly TextBlock userSub = new() { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };

    private readonly TextBlock userInitial = new()
    {
        FontSize = 15, FontWeight = FontWeights.Bold,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// A corner radius of half the 38 px width turns the badge into a circle.
    /// </summary>
    private readonly Border userAvatar = new() { Width = 38, Height = 38, CornerRadius = new CornerRadius(19) };

    public MainWindow()
    {
        Title = "GoldFlix";
        Width = 1360;
        Height = 860;
        // These minimums are set before RestorePlacement runs because it rejects saved sizes
        // smaller than them.
        MinWidth = 960;
        MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        Background = Ui.GetBrush("Bg");
        TextElement.SetForeground(this, Ui.GetBrush("Text"));

        // Remember where the window was, so it reopens where it was left.
        RestorePlacement();
        // On close the placement is saved and the exit-hint popup is closed; losing focus also
        // closes it, since a Popup is its own top-level window.
        Closing += (_, _) => { SavePlacement(); HideExitHint(); };
        Deactivated += (_, _) => HideExitHint();
        // Time the hint was last shown from a mouse move; the handler below captures this value.
        var lastTop = DateTime.MinValue;
        PreviewMouseMove += (_, e) =>
        {
            // In full screen, moving the pointer into the top 70 px shows the exit hint again, at
            // most once per 1500 ms. For example, moves at 0, 800 and 1600 ms show it at 0 and at
            // 1600.
            if (!fullScreen || e.GetPosition(this).Y > 70) return;
            if ((DateTime.Now - lastTop).TotalMilliseconds < 1500) return;
            lastTop = DateTime.Now;
            ShowExitHint();
        };
        Icon = new System.Windows.Media.Imaging.BitmapImage(
            new Uri("pack://application:,,,/Assets/logo.png"));
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);

        // PageBase reaches app-wide navigation through Nav.Window.
        Nav.Window = this;

        // Two columns: the sidebar sizes to its 236 px content and the page area takes the rest,
        // while the toast and the update block span both.
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // sidebar
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Sidebar.
        var side = new DockPanel { Width = 236, LastChildFill = false };
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(22, 24, 0, 26) };
        brand.Children.Add(new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("pack://application:,,,/Assets/logo.png")),
            Width = 40, Height = 40, Stretch = Stretch.Uniform
        });
        var wordmark = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        wordmark.Children.Add(new TextBlock
        {
            Text = "GOLDFLIX", FontFamily = Ui.DisplayFont, FontWeight = FontWeights.ExtraBold,
            FontStyle = FontStyles.Italic, FontSize = 22, Foreground = Ui.GetBrush("Text")
        });
        wordmark.Children.Add(new TextBlock
        {
            Text = "MOVIES & TV SHOWS", FontSize = 9, FontWeight = FontWeights.Bold,
            Foreground = Ui.GetBrush("Muted"), Margin = new Thickness(1, -2, 0, 0)
        });
        brand.Children.Add(wordmark);
        DockPanel.SetDock(brand, Dock.Top);
        side.Children.Add(brand);

        // The nav list is docked to the top after the brand, so its rows stack under the logo; the
        // footer is docked to the bottom later, and LastChildFill is off so nothing stretches
        // between them.
        DockPanel.SetDock(navList, Dock.Top);
        side.Children.Add(navList);

        // The order of these calls sets the order of the rows; each key needs a matching case in
        // SelectTab, or that row opens a HomePage.
        AddNav("home", "\uE80F", "Home");
        AddNav("spotlight", "\uE734", "Spotlight");
        AddNav("movies", "\uE8B2", "Movies");
        AddNav("series", "\uE7F4", "TV Series");
        AddNav("search", "\uE721", "Search");
        AddNav("library", "\uE728", "My List");
        AddNav("account", "\uE77B", "Account");

        // Account footer.
        var userRow = new Grid();
        userRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        userRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        userAvatar.Child = userInitial;
        userRow.Children.Add(userAvatar);
        var userText = new StackPanel
        {
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        userSub.Foreground = Ui.GetBrush("Muted");
        userText.Children.Add(userLine);
        userText.Children.Add(userSub);
        Grid.SetColumn(userText, 1);
        userRow.Children.Add(userText);
        var foot = new Border
        {
            Child = userRow,
            Margin = new Thickness(12, 0, 12, 18),
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255)),
            BorderBrush = Ui.GetBrush("Line"),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand
        };
        foot.MouseEnter += (_, _) => foot.BorderBrush = new SolidColorBrush(Color.FromArgb(128, 242, 184, 75));
        foot.MouseLeave += (_, _) => foot.BorderBrush = Ui.GetBrush("Line");
        // Clicking the account footer does the same as the Account tab.
        foot.MouseLeftButtonUp += (_, _) => SelectTab("account");
        DockPanel.SetDock(foot, Dock.Bottom);
        side.Children.Add(foot);

        sidebar = new Border { Child = side, Background = Ui.GetBrush("Bg2"), };
        sidebar.BorderBrush = Ui.GetBrush("Line");
        sidebar.BorderThickness = new Thickness(0, 0, 1, 0);
        root.Children.Add(sidebar);

        // Main viewport.
        Grid.SetColumn(content, 1);
        root.Children.Add(content);

        // Toast.
        toast = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(240, 24, 26, 31)),
            BorderBrush = Ui.GetBrush("Line2"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18, 12, 18, 12),
            Child = toastText,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 30),
            Opacity = 0
        };
        Grid.SetColumnSpan(toast, 2);
        root.Children.Add(toast);

        // The same root grid is stored in shellGrid for the update overlays.
        Content = root;
        shellGrid = root;

        // The title bar is styled in SourceInitialized because the native window handle exists
        // from that point; before then WindowInteropHelper.Handle is zero.
        SourceInitialized += (_, _) => DarkTitleBar();
        Loaded += async (_, _) =>
        {
            // Account changes are marshalled onto the UI thread through the Dispatcher before any
            // control is touched.
            Api.Shared.AccountChanged += (_, _) => Dispatcher.Invoke(OnAccountChanged);
            // A failed boot is swallowed so the window still shows Home; the user line then shows
            // whatever sign-in state the API holds.
            try { await Api.Shared.EnsureBootAsync(); } catch { }
            UpdateUserLine();
            SelectTab("home");
            // Show a required update remembered from an earlier run, then
            // check for a newer build.
            var pending = Updater.SavedRequired();
            if (pending != null) ShowUpdate(pending);
            await CheckUpdates(force: true);
        };
        // Each activation runs a non-forced check; how often that reaches the network is up to
        // Updater.CheckAsync.
        Activated += async (_, _) => await CheckUpdates(force: false);

        // The Preview event lets shortcuts run before the focused control consumes the key.
        PreviewKeyDown += OnKey;
        // XButton1 is the mouse's back button, so it goes back just as Alt+Left does.
        MouseDown += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.XButton1) { GoBack(); e.Handled = true; }
        };
    }

    /// <summary>
    /// Builds one sidebar row for a tab key, with an icon glyph in the Ui.Icons font followed by
    /// the label. Rows start with the Soft foreground, and PaintNav sets their colours from then
    /// on.
    /// </summary>
    private void AddNav(string key, string glyph, string label)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock
        {
            Text = glyph, FontFamily = Ui.Icons, FontSize = 17, Width = 26,
            VerticalAlignment = VerticalAlignment.Center
        });
        row.Children.Add(new TextBlock
        {
            Text = label, FontSize = 15, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0)
        });
        var item = new Border
        {
            Child = row,
            Height = 46,
            Padding = new Thickness(16, 0, 12, 0),
            Margin = new Thickness(12, 2, 12, 2),
            CornerRadius = new CornerRadius(12),
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent
        };
        TextElement.SetForeground(item, Ui.GetBrush("Soft"));
        // Hover repaints every row instead of just this one, because the selected row's look must
        // win over hover.
        item.MouseEnter += (_, _) => PaintNav();
        item.MouseLeave += (_, _) => PaintNav();
        item.MouseLeftButtonUp += (_, _) => SelectTab(key);
        // Registered by key so that PaintNav can match each row against the selected key.
        navItems[key] = item;
        navList.Children.Add(item);
    }

    private bool IsSelected(string key) => selected == key;

    /// <summary>
    /// Restyles each row from the selection and hover state. The selected row gets a gold tint and
    /// Gold text whether or not it is hovered; a hovered row gets a faint white tint and Text;
    /// every other row is transparent with Soft text.
    /// </summary>
    private void PaintNav()
    {
        foreach (var (key, item) in navItems)
        {
            bool sel = key == selected;
            item.Background = sel
                ? new SolidColorBrush(Color.FromArgb(36, 242, 184, 75))
                : (item.IsMouseOver
                    ? new SolidColorBrush(Color.FromArgb(18, 255, 255, 255))
                    : Brushes.Transparent);
            TextElement.SetForeground(item,
                sel ? Ui.GetBrush("Gold") : (item.IsMouseOver ? Ui.GetBrush("Text") : Ui.GetBrush("Soft")));
        }
    }

    /// Root tabs are cached — re-selecting brings back Home/My List exactly
    /// where they were.
    public void SelectTab(string key)
    {
        // Clicking the tab that is already on screen scrolls its page to the top instead of
        // remounting it. All three checks are needed: while a pushed page covers the tab, current
        // differs from the cached page, so the click shows the tab page again.
        if (key == selected && tabs.TryGetValue(key, out var existing) && current == existing)
        {
            Ui.ScrollTop(existing);
            return;
        }
        selected = key;
        PaintNav();
        // An unknown key falls to the default arm, and the HomePage it creates is cached under
        // that key.
        if (!tabs.TryGetValue(key, out var page))
        {
            page = key switch
            {
                "spotlight" => new SpotlightPage(),
                "movies" => new BrowsePage("Movies", "movie"),
                "series" => new BrowsePage("TV Series", "series"),
                "search" => new SearchPage(),
                "library" => new LibraryPage(),
                "account" => new AccountPage(),
                _ => new HomePage()
            };
            tabs[key] = page;
        }
        // root: true clears the back-stack, so history restarts at each tab.
        Show(page, root: true);
    }

    /// <summary>
    /// Puts a page on screen. Root pages reset the history, and any other page pushes the page it
    /// covers so that GoBack can return to it.
    /// </summary>
    public void Show(PageBase page, bool root)
    {
        var previous = current;
        // Hidden runs before the mount so the outgoing page can stop its work; showing the page
        // that is already current skips it.
        if (previous != null && previous != page) previous.Hidden();
        try
        {
            Mount(page);
        }
        catch (Exception e)
        {
            // Never strand the user mid-transition on a blank frame: restore
            // the previous page and surface the error as a toast.
            if (previous != null && previous != page)
            {
                try { Mount(previous); } catch { }
            }
            Toast($"Couldn’t open that screen: {e.Message}");
            return;
        }
        // History changes only after a successful mount, so a failed Show leaves the stack as it
        // was.
        if (root) history.Clear();
        else if (previous != null && previous != page) history.Push(previous);
        current = page;
        Ui.FadeIn(page, 200);
        // ShownAsync is started without being awaited, after current and history are updated, so
        // Show returns before the page finishes loading.
        _ = page.ShownAsync();
    }

    /// Everything that puts a page on screen goes through here, so full screen
    /// ends whenever a page that isn't full-bleed is shown.
    private void Mount(PageBase page)
    {
        content.Children.Clear();
        // A page can only mount once; a previously mounted copy must leave its
        // old parent or WPF throws.
        if (page.Parent is Panel p)
            p.Children.Remove(page);
        content.Children.Add(page);
        // The sidebar follows each page's FullBleed flag on every mount, so leaving a full-bleed
        // page brings the sidebar back.
        sidebar.Visibility = page.FullBleed ? Visibility.Collapsed : Visibility.Visible;
        if (!page.FullBleed && fullScreen) ToggleFullScreen();
    }

    /// <summary>
    /// Unlike Show, this does not go through Mount, so the sidebar visibility and full-screen state
    /// stay as they were, and no fade is applied.
    /// </summary>
    public void Replace(PageBase page)
    {
        // Swaps the visible page without touching history or re-selecting a
        // tab — used when a loaded page resolves a landing view.
        current?.Hidden();
        current = page;
        content.Children.Clear();
        content.Children.Add(page);
        _ = page.ShownAsync();
    }

    /// <summary>
    /// Pops the back-stack. With nothing to pop, it falls back to the selected tab's root page, or
    /// Home if no tab is selected, and does nothing when that page is already on screen.
    /// </summary>
    public void GoBack()
    {
        if (history.Count == 0)
        {
            var tab = selected.Length > 0 ? selected : "home";
            if (tabs.TryGetValue(tab, out var page) && current == page) return;
            selected = ""; // allow re-entry even mid-navigation
            SelectTab(tab);
            return;
        }
        current?.Hidden();
        // The popped page becomes current only after Mount succeeds; on failure it is pushed back
        // so the stack is unchanged.
        var previous = history.Pop();
        try { Mount(previous); }
        catch (Exception e)
        {
            // As in Show: the page that was on screen is put back, and so is the history entry.
            history.Push(previous);
            if (current != null) { try { Mount(current); } catch { } }
            Toast($"Couldn’t go back: {e.Message}");
            return;
        }
        current = previous;
        // Uses a shorter fade than Show's 200 ms.
        Ui.FadeIn(current, 160);
        _ = current.ShownAsync();
    }

    // ── Full screen / player ────────────────────────────────────────────────

    private bool fullScreen;
    /// <summary>
    /// Window state from before full screen. Leaving full screen restores it, and SavePlacement
    /// uses it to decide whether to record "max".
    /// </summary>
    private WindowState savedState;
    private System.Windows.Controls.Primitives.Popup? exitHint;
    private Border? exitChip;
    /// <summary>
    /// Generation counter for the exit hint. Each show, hover, leave or hide increments it, and a
    /// delayed step acts only if the number it captured is still current, so older timers and fade
    /// completions do nothing.
    /// </summary>
    private int exitHintGen;

    /// <summary>
    /// Switches between the bordered window and a borderless maximized one, then updates the
    /// player's controls and the exit hint.
    /// </summary>
    public void ToggleFullScreen()
    {
        fullScreen = !fullScreen;
        if (fullScreen)
        {
            savedState = WindowState;
            WindowStyle = WindowStyle.None;
            // If the window is already maximized, assigning Maximized again changes nothing, so it
            // passes through Normal to make WPF re-maximize under the borderless style.
            if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            WindowState = savedState;
        }
        // A PlayerPage on screen receives SetChrome(false) when entering full screen and
        // SetChrome(true) when leaving.
        if (current is PlayerPage player) player.SetChrome(!fullScreen);

        // Show the way out of full screen; hide the hint again on exit.
        if (fullScreen) ShowExitHint();
        else HideExitHint();
    }

    public bool IsFullScreen => fullScreen;

    /// Shows a small "Esc — Exit full screen" chip at the top for a few
    /// seconds so people know how to leave full screen. Clicking it leaves
    /// full screen; hovering keeps it visible.
    public async void ShowExitHint()
    {
        // Returns at once outside full screen, so both the mouse-move handler and ToggleFullScreen
        // can call it at any time.
        if (!fullScreen) return;
        // The popup and chip are built on first use and reused afterwards.
        if (exitHint == null)
        {
            var escKey = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 2, 8, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "Esc", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White
                }
            };
            var chipRow = new StackPanel { Orientation = Orientation.Horizontal };
            chipRow.Children.Add(escKey);
            chipRow.Children.Add(new TextBlock
            {
                Text = "Exit full screen", FontSize = 15, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White, Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            var chip = new Border
            {
                Child = chipRow,
                Cursor = Cursors.Hand,
                Padding = new Thickness(16, 10, 20, 10),
                CornerRadius = new CornerRadius(999),
                Margin = new Thickness(20),
                Background = new SolidColorBrush(Color.FromArgb(225, 16, 17, 21)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(153, 242, 184, 75)),
                BorderThickness = new Thickness(1),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                { BlurRadius = 24, ShadowDepth = 6, Opacity = .6, Color = Colors.Black },
                ToolTip = "Click or press Esc to leave full screen"
            };
            exitChip = chip;
            chip.MouseEnter += (_, _) =>
            {
                // Hovering increments the generation so any pending fade is dropped, stops the
                // running animation, and holds the chip fully visible.
                exitHintGen++;
                chip.BeginAnimation(UIElement.OpacityProperty, null);
                chip.Opacity = 1;
                chip.BorderBrush = Ui.GetBrush("Gold");
            };
            chip.MouseLeave += (_, _) =>
            {
                chip.BorderBrush = new SolidColorBrush(Color.FromArgb(153, 242, 184, 75));
                // Leaving the chip starts a fresh 2.25 s wait before fading, under a new
                // generation number.
                FadeExitHintLater(++exitHintGen);
            };
            chip.MouseLeftButtonUp += (_, _) =>
            {
                if (fullScreen) ToggleFullScreen();
            };

            // WebView2 ignores WPF z-order AND transparent hit-testing — only
            // another top-level window stays visible on top of it.
            exitHint = new System.Windows.Controls.Primitives.Popup
            {
                Child = exitChip,
                AllowsTransparency = true,
                StaysOpen = true,
                PlacementTarget = this,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Relative,
                Focusable = false
            };
        }
        // my identifies this call; a later show or hide changes exitHintGen and cancels the
        // delayed steps below.
        var my = ++exitHintGen;
        // Only a closed or nearly invisible chip is reopened and re-centred; a chip that is
        // already showing just animates back to full opacity.
        if (!exitHint.IsOpen || exitChip!.Opacity <= 0.05)
        {
            // Waits 80 ms before opening, then gives up if another show or hide has changed the
            // generation or full screen has ended in the meantime.
            await Task.Delay(80);
            if (my != exitHintGen || !fullScreen) return;
            // The animation must be cleared first because an animated Opacity overrides local
            // values; once it is cleared, 0 becomes the starting point of the fade-in.
            exitChip!.BeginAnimation(UIElement.OpacityProperty, null);
            exitChip.Opacity = 0;
            // Measure first so the chip can be centred horizontally.
            exitChip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Centring example: a window 1920 wide and a chip 260 wide give an offset of 830; a
            // chip wider than the window is clamped to 0.
            exitHint.HorizontalOffset = Math.Max(0, (ActualWidth - exitChip.DesiredSize.Width) / 2);
            exitHint.VerticalOffset = 6;
            exitHint.IsOpen = true;
        }
        exitChip.BeginAnimation(UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(250)));
        // The hold-then-fade timer carries this call's number, so only the latest show ends up
        // hiding the chip.
        FadeExitHintLater(my);
    }

    /// <summary>
    /// After 2250 ms, fades the chip to 0 over 2 s and then closes the popup, each step only if
    /// generation my is still current; hovering during the wait or the fade cancels both.
    /// </summary>
    private async void FadeExitHintLater(int my)
    {
        await Task.Delay(2250);
        if (my != exitHintGen || exitChip == null) return;
        var fade = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromSeconds(2));
        fade.Completed += (_, _) => { if (my == exitHintGen) HideExitHint(afterFade: true); };
        exitChip.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>
    /// Closes the popup and invalidates every pending timer by incrementing the generation. When
    /// called with afterFade, it leaves the finished fade holding opacity 0; otherwise it removes
    /// the animation.
    /// </summary>
    private void HideExitHint(bool afterFade = false)
    {
        exitHintGen++;
        if (exitHint == null) return;
        if (!afterFade) exitChip?.BeginAnimation(UIElement.OpacityProperty, null);
        exitHint.IsOpen = false;
    }

    /// <summary>
    /// Keyboard shortcuts, checked in order; the first match handles the key.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        if (updateBlock != null) return; // modal update screen owns input (buttons stay focusable)
        // Backspace goes back only when focus is outside text and password boxes, so deleting text
        // still works, while Alt+Left works everywhere.
        var editing = Keyboard.FocusedElement is TextBox or PasswordBox;
        if (e.Key == Key.F11) { ToggleFullScreen(); e.Handled = true; return; }
        // Escape is left to the focused control unless the window is in full screen.
        if (e.Key == Key.Escape && fullScreen) { ToggleFullScreen(); e.Handled = true; return; }
        if ((e.Key == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt)
            || (e.Key == Key.Back && !editing))
        { GoBack(); e.Handled = true; return; }
        // The modifier test is exact, so Ctrl+Shift+F does not open Search.
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        { SelectTab("search"); e.Handled = true; }
    }

    // ── Auto-update ─────────────────────────────────────────────────────────

    private Border? updateCard;

    /// <summary>
    /// Full-window required-update screen while it is shown; a non-null value also makes OnKey
    /// ignore shortcuts and keeps the optional card from appearing.
    /// </summary>
    private Grid? updateBlock;

    /// Startup and periodic checks. A required update takes over the whole
    /// window.
    private async Task CheckUpdates(bool force)
    {
        // force is true on startup and false on each activation. A release that is no longer
        // required removes any required-update screen that was shown from saved state.
        var (u, wasRequired) = await Updater.CheckAsync(force);
        // The block is removed before any new update is shown, so a newer required release can put
        // up a fresh screen; ShowUpdateBlock returns early while a block exists.
        if (wasRequired) HideUpdateBlock();
        if (u != null) ShowUpdate(u);
    }

    /// <summary>
    /// Routes an update: a required one gets the full-window block, and an optional one gets a
    /// corner card. Only one of these is shown at a time, and the card is never added over an
    /// existing block or card.
    /// </summary>
    private void ShowUpdate(UpdateInfo u)
    {
        if (shellGrid == null) return;
        if (u.Required) { ShowUpdateBlock(u); return; }
        if (updateBlock != null || updateCard != null) return;

        // Don't interrupt a playing video.
        if (current is PlayerPage or TrailerPage) return;

        var panel = new StackPanel();
        panel.Children.Add(Ui.Eyebrow("UPDATE AVAILABLE", "Gold"));
        panel.Children.Add(new TextBlock
        {
            Text = $"GoldFlix {u.Version} is ready",
            FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        // Only the first four note lines go on the card; the required screen shows all of them in
        // a scroll box.
        var lines = Updater.NoteLines(u.Notes).Take(4).Select(l => "•  " + l).ToList();
        if (lines.Count > 0)
            panel.Children.Add(new TextBlock
            {
                Text = string.Join("\n", lines), FontSize = 13, Foreground = Ui.GetBrush("Muted"),
                TextWrapping = TextWrapping.Wrap, LineHeight = 20, Margin = new Thickness(0, 10, 0, 0)
            });
        var update = Ui.Primary("Update", async () =>
        {
            // The card closes whether or not the browser opened, and the toast says which
            // happened.
            Toast(Updater.OpenDownload(u)
                ? "The new version is downloading in your browser — open the file to update."
                : "Couldn’t open your browser. Visit the GoldFlix download page.");
            CloseUpdateCard();
            // The await only gives the async lambda a body; the work above is synchronous.
            await Task.CompletedTask;
        }, icon: "\uE896");
        var later = Ui.Flat("Later", async () =>
        {
            // The build number is passed to Updater.Skip before the card closes.
            Updater.Skip(u.Build);
            CloseUpdateCard();
            await Task.CompletedTask;
        });
        var row = Ui.Row(10, update, later);
        row.Margin = new Thickness(0, 16, 0, 0);
        panel.Children.Add(row);

        updateCard = new Border
        {
            Child = panel,
            Width = 380,
            Padding = new Thickness(20, 18, 20, 18),
            CornerRadius = new CornerRadius(16),
            Background = Ui.GetBrush("Raised"),
            BorderBrush = new SolidColorBrush(Color.FromArgb(128, 242, 184, 75)),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 20, 24, 0),
            Opacity = 0,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { BlurRadius = 32, ShadowDepth = 8, Opacity = .55, Color = Colors.Black }
        };
        // Placed in the content column at the top right, so it never covers the sidebar.
        Grid.SetColumn(updateCard, 1);
        // Added after the toast, so it draws above the page and the toast.
        shellGrid.Children.Add(updateCard);
        updateCard.BeginAnimation(UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(220)));
    }

    /// <summary>
    /// Does nothing when no card is shown, so ShowUpdateBlock can call it unconditionally.
    /// </summary>
    private void CloseUpdateCard()
    {
        if (updateCard == null || shellGrid == null) return;
        shellGrid.Children.Remove(updateCard);
        updateCard = null;
    }

    /// Interstitial for a required update: covers the window, cannot be closed
    /// short of downloading the new build.
    private void ShowUpdateBlock(UpdateInfo u)
    {
        // Only one block is shown at a time; another required update arriving while one is shown
        // is ignored until HideUpdateBlock runs.
        if (shellGrid == null || updateBlock != null) return;
        // Leaves full screen first so the window gets its border back and the exit hint closes.
        if (fullScreen) ToggleFullScreen();
        HideExitHint();
        CloseUpdateCard();
        // Hide the pages and the sidebar behind the update screen.
        content.Visibility = Visibility.Collapsed;
        sidebar.Visibility = Visibility.Collapsed;

        var panel = new StackPanel { MaxWidth = 540, Margin = new Thickness(32), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("pack://application:,,,/Assets/logo.png")),
            Width = 80, Height = 80, HorizontalAlignment = HorizontalAlignment.Center
        });
        var eye = Ui.Eyebrow("UPDATE REQUIRED", "Gold");
        eye.HorizontalAlignment = HorizontalAlignment.Center;
        eye.Margin = new Thickness(0, 22, 0, 0);
        panel.Children.Add(eye);
        panel.Children.Add(new TextBlock
        {
            Text = $"GOLDFLIX {u.Version}",
            FontFamily = Ui.DisplayFont, FontWeight = FontWeights.ExtraBold, FontStyle = FontStyles.Italic,
            FontSize = 44, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "This version of GoldFlix is no longer supported. Download the new version to keep watching — you stay signed in." + (u.Size.Length > 0 ? $" ({u.Size})" : ""),
            FontSize = 15, Foreground = Ui.GetBrush("Soft"),
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            LineHeight = 22, Margin = new Thickness(0, 12, 0, 0)
        });
        // All note lines are shown here, inside a ScrollViewer capped at 170 px.
        var lines = Updater.NoteLines(u.Notes).Select(l => "•  " + l).ToList();
        if (lines.Count > 0)
        {
            panel.Children.Add(new Border
            {
                Background = Ui.GetBrush("Surface"),
                BorderBrush = Ui.GetBrush("Line2"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(0, 20, 0, 0),
                Child = new ScrollViewer
                {
                    MaxHeight = 170,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = new TextBlock
                    {
                        Text = string.Join("\n", lines), FontSize = 14, Foreground = Ui.GetBrush("Muted"),
                        TextWrapping = TextWrapping.Wrap, LineHeight = 22
                    }
                }
            });
        }
        // The status line stays collapsed until the download button is pressed, then reports
        // whether the browser opened.
        var status = new TextBlock
        {
            FontSize = 13, Foreground = Ui.GetBrush("Muted"),
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed
        };
        // Pressing this leaves the block up; the block goes away only through HideUpdateBlock,
        // which CheckUpdates calls when Updater reports that the update was required.
        var update = Ui.Primary("Download update", async () =>
        {
            status.Text = Updater.OpenDownload(u)
                ? "The new version is downloading in your browser. Close GoldFlix, then open the downloaded file."
                : $"Couldn’t open your browser. Download the new version from {(u.PageUrl.Length > 0 ? u.PageUrl : "https://updates.example/")}";
            status.Visibility = Visibility.Visible;
            await Task.CompletedTask;
        }, icon: "\uE896");
        // Quit ends the whole application through Application.Current.Shutdown.
        var quit = Ui.Ghost("Quit", async () =>
        {
            Application.Current.Shutdown();
            await Task.CompletedTask;
        });
        var row = Ui.Row(12, update, quit);
        row.HorizontalAlignment = HorizontalAlignment.Center;
        row.Margin = new Thickness(0, 24, 0, 0);
        panel.Children.Add(row);
        panel.Children.Add(status);

        // Scrolls when the window is too short for the whole screen.
        updateBlock = new Grid { Background = Ui.GetBrush("Bg") };
        updateBlock.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel });
        Grid.SetColumnSpan(updateBlock, 2);
        // Added last to the root grid, so it covers the pages, the card and the toast.
        shellGrid.Children.Add(updateBlock);
        // Focus starts on the download button, so keyboard users land on it.
        update.Focus();
    }

    /// <summary>
    /// Removes the block and makes the page area and sidebar visible again, undoing
    /// ShowUpdateBlock.
    /// </summary>
    private void HideUpdateBlock()
    {
        if (updateBlock == null || shellGrid == null) return;
        shellGrid.Children.Remove(updateBlock);
        updateBlock = null;
        content.Visibility = Visibility.Visible;
        sidebar.Visibility = Visibility.Visible;
    }

    // ── Toast ───────────────────────────────────────────────────────────────

    private int toastGen;

    /// <summary>
    /// Shows text at the bottom for about 2.6 s. For example, with toasts at 0 s and 1 s, the first
    /// one's timer finds a newer stamp at 2.6 s and does nothing, and the second fades out at 3.6
    /// s.
    /// </summary>
    public async void Toast(string text)
    {
        toastText.Text = text;
        toast.BeginAnimation(UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(160)));
        // Each toast takes a new number, so only the latest message fades out, and it still gets
        // its full 2.6 s even when it repeats the text of the one before.
        var stamp = ++toastGen;
        await Task.Delay(2600);
        if (toastGen == stamp)
            toast.BeginAnimation(UIElement.OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(300)));
    }

    // ── Chrome / window state ───────────────────────────────────────────────

    private void UpdateUserLine()
    {
        // Signed out, the footer shows "Sign in" in gold with a person glyph in the avatar. Signed
        // in, it shows the name and its trimmed first letter in upper case, so " q-user " gives
        // "Q".
        var loggedIn = Api.Shared.SignedIn;
        var name = loggedIn ? Api.Shared.UserName : "";
        userLine.Text = loggedIn ? name : "Sign in";
        userLine.Foreground = loggedIn ? Ui.GetBrush("Text") : Ui.GetBrush("Gold");
        userSub.Text = loggedIn ? "My account" : "Sync your list on every device";
        userInitial.Text = loggedIn && name.Trim().Length > 0
            ? name.Trim().Substring(0, 1).ToUpperInvariant()
            : "\uE77B"; // person glyph for signed-out
        // The letter uses the app's Body font resource, while the glyph needs the icon font; a
        // signed-in account with a blank name also gets the glyph.
        userInitial.FontFamily = loggedIn && name.Trim().Length > 0 ? (FontFamily)Application.Current.Resources["Body"] : Ui.Icons;
        userInitial.Foreground = loggedIn ? Ui.GetBrush("GoldInk") : Ui.GetBrush("Gold");
        userAvatar.Background = loggedIn
            ? Ui.GetBrush("GoldMetal")
            : new SolidColorBrush(Color.FromArgb(36, 242, 184, 75));
    }

    /// <summary>
    /// Stored as left;top;width;height;state in invariant culture, for example 100;80;1360;860;max.
    /// </summary>
    private static string PlacementFile => System.IO.Path.Combine(AppConfig.DataDir, "window.txt");

    /// <summary>
    /// Applies the saved bounds only when they are usable; a missing part or a parse failure lands
    /// in the catch and keeps the centred default. The edge tests keep at least 100 px on the
    /// virtual screen: with a screen spanning 0 to 1920, left 1800 passes and left 1850 fails.
    /// </summary>
    private void RestorePlacement()
    {
        try
        {
            if (!System.IO.File.Exists(PlacementFile)) return;
            var parts = System.IO.File.ReadAllText(PlacementFile).Split(';');
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            var l = double.Parse(parts[0], ci); var t = double.Parse(parts[1], ci);
            var w = double.Parse(parts[2], ci); var h = double.Parse(parts[3], ci);
            // Hand-editable file: clamp to something a human could actually
            // use — restoring geometry off-screen or too small gets the window lost.
            if (w >= MinWidth && h >= MinHeight
                && l > SystemParameters.VirtualScreenLeft - 50 && t > SystemParameters.VirtualScreenTop - 50
                && l + 100 < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
                && t + 100 < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = l; Top = t; Width = w; Height = h;
            }
            // Maximizing waits for Loaded; the normal bounds set above remain the size the window
            // returns to when restored.
            if (parts.Length > 4 && parts[4] == "max") Loaded += (_, _) => WindowState = WindowState.Maximized;
        }
        catch { }
    }

    /// <summary>
    /// Writes the placement on close; any failure, such as an unwritable folder, is ignored.
    /// </summary>
    private void SavePlacement()
    {
        try
        {
            // RestoreBounds is the size/place behind a maximized window.
            var r = WindowState == WindowState.Normal && !fullScreen
                ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            // RestoreBounds is Rect.Empty before the window has been shown, and in that case
            // nothing is written.
            if (r.IsEmpty) return;
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            // In full screen the window is always maximized, so the state from before full screen
            // decides the value. A minimized window saves "normal" with its RestoreBounds.
            var max = WindowState == WindowState.Maximized && !fullScreen ? "max"
                : fullScreen && savedState == WindowState.Maximized ? "max" : "normal";
            System.IO.File.WriteAllText(PlacementFile,
                string.Join(";", [r.Left.ToString(ci), r.Top.ToString(ci),
                    r.Width.ToString(ci), r.Height.ToString(ci), max]));
        }
        catch { }
    }

    /// <summary>
    /// Refreshes the footer and drops the cached Home and My List so the next selection builds them
    /// for the new account; a page already on screen stays until the user navigates away.
    /// </summary>
    private void OnAccountChanged()
    {
        UpdateUserLine();
        tabs.Remove("library"); // a new account's list should not show the old cache
        tabs.Remove("home");
    }

    /// Dark DWM title bar to match the chrome.
    private void DarkTitleBar()
    {
        // All attribute calls share one try; the return values are ignored, and the catch covers
        // calls that cannot be made at all, such as a missing entry point.
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Each value is a 4-byte int passed by reference, matching the size argument of 4.
            var dark = 1;
            DwmSetWindowAttribute(hwnd, 20, ref dark, 4);      // DWMWA_USE_IMMERSIVE_DARK_MODE
            var caption = 0x000E_0B0A; // RGB(10,11,14)
            DwmSetWindowAttribute(hwnd, 35, ref caption, 4);   // DWMWA_CAPTION_COLOR
            var text = 0x000E_0B0A;    // RGB(10,11,14)
            DwmSetWindowAttribute(hwnd, 34, ref text, 4);      // DWMWA_TEXT_COLOR
            var border = 0x00E4_EFF4;  // RGB(244,239,228)
            DwmSetWindowAttribute(hwnd, 36, ref border, 4);    // DWMWA_BORDER_COLOR
        }
        catch { }
    }

    /// <summary>
    /// P/Invoke into the Windows desktop window manager; the ref int is marshalled as a pointer to
    /// the attribute data.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
}
