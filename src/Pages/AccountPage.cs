/*
 * Builds the account screen as one column that Render empties and refills each time. It shows
 * either a signed-in view with the user's name, email, My List and Sign out, or a sign-in or
 * registration form chosen by the register flag. LoadAsync awaits Shared.EnsureBootAsync before
 * rendering. Each state-changing action (sign-out, submit, form toggle, cache clear) calls Render
 * again so the column matches Shared's current values. A cache-clearing button and the app version
 * follow either view.
 */
using System.Windows;
using System.Windows.Controls;
using ElriLor.Windows.Services;
using static ElriLor.Windows.Services.Api;
using ElriLor.Windows.UI;

namespace ElriLor.Windows.Pages;

public sealed class AccountPage : PageBase
{
    private readonly StackPanel col = new() { Margin = new(44, 36, 44, 40), MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// True shows the registration form. It is kept across Render calls, so the mode stays until
    /// the toggle flips it.
    /// </summary>
    private bool register;

    public AccountPage()
    {
        Body = new ScrollViewer { Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    protected override bool ReloadOnShow => true;
    /// <summary>
    /// Render reads Shared.SignedIn and the user fields, so it runs only after EnsureBootAsync
    /// completes.
    /// </summary>
    protected override async Task LoadAsync() { await Shared.EnsureBootAsync(); Render(); }

    private void Render()
    {
        // Every call rebuilds from empty, so the previous controls, their handlers and any typed
        // input are discarded.
        col.Children.Clear();
        col.Children.Add(Ui.Eyebrow("Account", "Gold"));

        if (Shared.SignedIn)
        {
            col.Children.Add(Ui.Display(Shared.UserName));
            var email = Ui.Text(Shared.UserEmail, 15, "Muted");
            email.Margin = new(0, 6, 0, 22);
            col.Children.Add(email);
            var actions = Ui.Row(10,
                Ui.Ghost("My List", () => { Nav.Window?.SelectTab("library"); return Task.CompletedTask; }, "\uE728"),
                Ui.Ghost("Sign out", async () =>
                {
                    // A failed logout call is ignored, and the notify, toast and re-render steps
                    // still run.
                    try { await Shared.PostAsync("logout"); } catch (ApiException) { }
                    Shared.NotifyAccountChanged();
                    Nav.Toast("Signed out");
                    Render();
                }, "\uE7E8"));
            col.Children.Add(actions);
        }
        else
        {
            col.Children.Add(Ui.Display(register ? "Create account" : "Sign in"));
            var sub = Ui.Text(register ? "One account for the website, phone, TV and this app." : "Pick up where you left off on any device.", 15, "Muted", null, true);
            sub.Margin = new(0, 6, 0, 22);
            col.Children.Add(sub);

            var name = new TextBox { Margin = new(0, 6, 0, 14) };
            var email = new TextBox { Margin = new(0, 6, 0, 14) };
            var pass = new PasswordBox { Margin = new(0, 6, 0, 8) };

            if (register)
            {
                col.Children.Add(Ui.Text("Name", 13, "Soft", FontWeights.SemiBold));
                col.Children.Add(name);
            }
            col.Children.Add(Ui.Text("Email", 13, "Soft", FontWeights.SemiBold));
            col.Children.Add(email);
            col.Children.Add(Ui.Text(register ? "Password · at least 6 characters" : "Password", 13, "Soft", FontWeights.SemiBold));
            col.Children.Add(pass);
            var err = Ui.Text("", 14, "Bad", null, true); err.Margin = new(0, 6, 0, 6);
            col.Children.Add(err);

            // This is a local function so it captures this render's name, email, pass and err
            // controls; the button and the Enter key both use it. Checks stop at the first
            // failure: name (register only), then an '@' in the trimmed email, then password
            // length.
            async Task SubmitAsync()
            {
                err.Text = "";
                var e = email.Text.Trim(); var p = pass.Password;
                if (register && name.Text.Trim().Length == 0) { err.Text = "Enter your name."; return; }
                if (!e.Contains('@')) { err.Text = "Enter a valid email address."; return; }
                // Registration accepts 6 to 72 characters, so a 5-character password stops here.
                // In sign-in mode only an empty password is refused, on the next line.
                if (register && (p.Length < 6 || p.Length > 72)) { err.Text = "Use a password of at least 6 characters."; return; }
                if (p.Length == 0) { err.Text = "Enter your password."; return; }
                try
                {
                    // Email and name are trimmed but the password is sent exactly as typed.
                    var data = new Dictionary<string, string> { ["email"] = e, ["password"] = p };
                    if (register) data["name"] = name.Text.Trim();
                    await Shared.PostAsync(register ? "register" : "login", data);
                    Shared.NotifyAccountChanged();
                    Nav.Toast(register ? "Welcome to GoldFlix" : "Signed in");
                    // On success the rebuilt column replaces the form. On ApiException the form
                    // stays and err shows the exception message.
                    Render();
                }
                catch (ApiException ex) { err.Text = ex.Message; }
            }

            pass.KeyDown += async (_, ev) => { if (ev.Key == System.Windows.Input.Key.Enter) await SubmitAsync(); };
            var go = Ui.Primary(register ? "Create account" : "Sign in", SubmitAsync);
            go.Margin = new(0, 10, 0, 0);
            go.HorizontalAlignment = HorizontalAlignment.Stretch;
            col.Children.Add(go);

            // With registration closed, the toggle is hidden in sign-in mode but still shown in
            // register mode, so the user can get back to sign-in.
            if (register || Shared.RegistrationOpen)
            {
                var toggle = Ui.Flat(register ? "Already have an account? Sign in" : "New here? Create an account",
                    () => { register = !register; Render(); return Task.CompletedTask; });
                toggle.Margin = new(0, 12, 0, 0);
                toggle.HorizontalAlignment = HorizontalAlignment.Left;
                toggle.Foreground = Ui.GetBrush("Gold");
                col.Children.Add(toggle);
            }
        }

        // Housekeeping.
        var mb = Images.CacheSizeMb();
        // The size is read once per Render and shown with no decimals, so re-rendering after
        // ClearAll refreshes the figure.
        var clear = Ui.Ghost($"Clear saved images & data ({mb:0} MB)", () =>
        {
            Images.ClearAll();
            Nav.Toast("Cache cleared — everything will load fresh");
            Render();
            return Task.CompletedTask;
        }, "\uE74D");
        clear.HorizontalAlignment = HorizontalAlignment.Left;
        clear.Margin = new(0, 28, 0, 0);
        col.Children.Add(clear);

        col.Children.Add(new Border { Height = 1, Background = Ui.GetBrush("Line"), Margin = new(0, 36, 0, 18) });
        col.Children.Add(Ui.Section("About"));
        col.Children.Add(Ui.Text($"Version {AppConfig.Version}", 14, "Muted"));
    }
}
