/*
 * Plays one title's episode or movie inside a single WebView2. LoadAsync fetches the "sources"
 * list for the id and episode, fills the header and loader text, then calls EnsureWeb to set the
 * control up once and Select(0, saved position) to try the first source. A direct stream gets a
 * generated document whose script reports back through web messages, which OnMessage handles; an
 * embed source is opened by URL, and navigation is then held to that source's host. A failure
 * before playback starts passes to NextSource, which walks the list in order and offers a retry
 * once every source has failed.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ElriLor.Windows.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using ElriLor.Windows.UI;
using static ElriLor.Windows.UI.Ui;

namespace ElriLor.Windows.Pages;

/// <summary>
/// Playback. Everything plays inside one WebView2. A source is either a direct
/// HLS/MP4 stream played with hls.js, or an embed player opened in the same control.
/// </summary>
public sealed class PlayerPage : PageBase
{
    public override bool FullBleed => true;

    /// <summary>
    /// Title id, fixed for the page; moving to another episode builds a new page instead of reusing
    /// this one.
    /// </summary>
    private readonly int id;
    private int episode;
    private int nextEpisode;
    /// <summary>
    /// Index into sources of the source being tried, which NextSource uses to step forward.
    /// </summary>
    private int selected;
    private JsonElement[] sources = [];

    /// <summary>
    /// Starts hidden; the embed path keeps it hidden behind the loader until NavigationCompleted,
    /// while direct video shows it at once.
    /// </summary>
    private readonly WebView2 web = new() { Visibility = Visibility.Hidden };
    private readonly Grid stage = new() { Background = Brushes.Black };
    private readonly Border topBar;
    private readonly TextBlock heading = Text(size: 17, weight: FontWeights.Bold),
        sub = Text(size: 13, color: "Muted");
    private readonly Button next, watched;
    private readonly Grid loader = new() { Background = Brushes.Black };
    private readonly TextBlock loaderTitle = Text(size: 16, weight: FontWeights.Bold);
    /// <summary>
    /// isVideo picks which branch every handler follows; ready turns true on the first "time" or
    /// "playing" message, after which errors no longer switch sources.
    /// </summary>
    private bool isVideo, ready;
    /// <summary>
    /// Set after a successful mark_watched, so a second press of the button moves to the next
    /// episode instead of posting again.
    /// </summary>
    private bool embedWatched;
    /// <summary>
    /// Lower-cased host of the current embed URL, read by the NavigationStarting filter.
    /// </summary>
    private string embedHost = "";

    /// <summary>
    /// Whole seconds reported by the player script; savedPos starts at -1 so the first real
    /// position, which is never negative, always differs and gets saved.
    /// </summary>
    private int lastPos, lastDur, savedPos = -1;
    /// <summary>
    /// MinValue makes the first "time" message pass the 15-second throttle and save immediately.
    /// </summary>
    private DateTime lastSave = DateTime.MinValue;

    /// <summary>
    /// LoadAsync overwrites episode with the server's value, so the key reflects the resolved
    /// episode once loading finishes.
    /// </summary>
    public override string Key => $"player:{id}:{episode}";

    public PlayerPage(int id, int episode)
    {
        this.id = id;
        this.episode = episode;

        var back = Flat("", () => { Nav.Back(); return Task.CompletedTask; }, "\uE72B");
        next = Ghost("Next episode", () => { PlayNext(); return Task.CompletedTask; }, "\uE893");
        watched = Ghost("Mark watched", MarkWatched, "\uE73E");
        var fullscreen = Ghost("Full screen", () => { Nav.Window?.ToggleFullScreen(); return Task.CompletedTask; }, "\uE740");
        // Both stay collapsed until LoadAsync learns whether a next episode exists and Select
        // learns whether the source is an embed.
        next.Visibility = watched.Visibility = Visibility.Collapsed;
        foreach (var b in new[] { next, watched, fullscreen })
        {
            b.Height = 40; b.FontSize = 13;
            b.Margin = new Thickness(8, 0, 0, 0);
        }

        var bar = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(back, Dock.Left);
        bar.Children.Add(back);
        var tools = Row(0, next, watched, fullscreen);
        DockPanel.SetDock(tools, Dock.Right);
        bar.Children.Add(tools);
        var titles = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0)
        };
        titles.Children.Add(heading);
        titles.Children.Add(sub);
        bar.Children.Add(titles);

        topBar = new Border
        {
            Child = bar,
            Background = GetBrush("Bg"),
            Padding = new Thickness(12, 10, 16, 10),
            BorderBrush = GetBrush("Line"),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };

        var loading = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        loading.Children.Add(new Ring(76) { HorizontalAlignment = HorizontalAlignment.Center });
        loaderTitle.Margin = new Thickness(0, 20, 0, 4);
        loaderTitle.HorizontalAlignment = HorizontalAlignment.Center;
        loading.Children.Add(loaderTitle);
        var loadingLabel = Text("LOADING", 11, "Muted", FontWeights.Bold);
        loadingLabel.HorizontalAlignment = HorizontalAlignment.Center;
        loading.Children.Add(loadingLabel);
        loader.Children.Add(loading);

        // The loader is added after the web view, so in the same grid cell it draws on top and
        // covers the control.
        stage.Children.Add(web);
        stage.Children.Add(loader);

        var root = new Grid();
        // The top bar takes its natural height; the stage fills the rest, so collapsing the bar
        // through SetChrome gives the stage the whole page.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(topBar);
        Grid.SetRow(stage, 1);
        root.Children.Add(stage);

        Background = Brushes.Black;
        Body = root;
    }

    public void SetChrome(bool show) => topBar.Visibility =
        show ? Visibility.Visible : Visibility.Collapsed;

    protected override async Task LoadAsync()
    {
        var data = await Api.Shared.GetAsync("sources", new()
        {
            ["id"] = id.ToString(), ["episode"] = episode.ToString()
        });

        // The response's episode replaces the one passed in, and later progress posts, Key and
        // error text use it.
        episode = Json.Int(data, "episode");
        nextEpisode = Json.Int(data, "next_episode");
        heading.Text = Json.Str(data, "title");
        var episodeName = Json.Str(data, "episode_name");
        var season = Json.Int(data, "season");
        // A positive season marks a series episode, for example season 2, episode_number 5 and
        // name "Pilot" give "Season 2 · Episode 5  —  Pilot"; otherwise the subtitle reads
        // "Movie".
        sub.Text = season > 0
            ? $"Season {season} · Episode {Json.Int(data, "episode_number")}  —  {episodeName}"
            : "Movie";
        // This text also reappears inside the generated video document's loading screen.
        loaderTitle.Text = episodeName.Length > 0 ? heading.Text + " · " + episodeName : heading.Text;

        next.Visibility = nextEpisode > 0 ? Visibility.Visible : Visibility.Collapsed;

        sources = Json.Arr(data, "sources").ToArray();
        // With no sources the WebView2 is never created; the page shows an error whose button goes
        // back.
        if (sources.Length == 0)
        {
            loader.Visibility = Visibility.Collapsed;
            ShowError("Playback isn’t available yet",
                "No media source has been added for this " + (episode > 0 ? "episode." : "movie."),
                () => { Nav.Back(); return Task.CompletedTask; }, "Back");
            return;
        }

        await EnsureWeb();
        // The server's stored position becomes the resume point handed to the first source.
        Select(0, Json.Int(data, "position"));
    }

    private async Task EnsureWeb()
    {
        // CoreWebView2 is set after the first successful init, so handlers are attached only once
        // per page even if LoadAsync runs again.
        if (web.CoreWebView2 is not null)
            return;
        await web.EnsureCoreWebView2Async(await SharedEnv());

        var view = web.CoreWebView2;
        web.DefaultBackgroundColor = System.Drawing.Color.Black;
        view.Settings.AreDefaultContextMenusEnabled = false;
        view.Settings.AreDevToolsEnabled = false;
        view.Settings.IsStatusBarEnabled = false;
        view.Settings.IsZoomControlEnabled = false;

        // Popups must never open a window.
        view.NewWindowRequested += (_, e) => e.Handled = true;

        // Only the embed host itself may navigate.
        view.NavigationStarting += (_, e) =>
        {
            // Direct-video documents come from NavigateToString, and about:blank comes from
            // Hidden, so neither is filtered.
            if (isVideo || !Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
                return;
            if (uri.Scheme is "about" or "data")
                return;
            var host = uri.Host.ToLowerInvariant();
            // Only https is accepted, and the host must equal the embed host, be a subdomain of it
            // or be a parent of it: with embed host "p.h", "a.p.h" and "h" pass while "ph" is
            // cancelled.
            var allowed = uri.Scheme == "https" &&
                          (host == embedHost || host.EndsWith("." + embedHost) || embedHost.EndsWith("." + host));
            if (!allowed)
                e.Cancel = true;
        };

        view.NavigationCompleted += (_, _) =>
        {
            // Direct video has already made the control visible in Select, so only the embed path
            // reveals it here.
            if (!isVideo)
            {
                web.Visibility = Visibility.Visible;
                loader.Visibility = Visibility.Collapsed;
            }
        };

        // The injected and generated scripts post JSON.stringify output, so every message arrives
        // as a string for OnMessage to parse.
        view.WebMessageReceived += (_, e) => OnMessage(e.TryGetWebMessageAsString());

        // Forward F11/Escape, and report when the pointer reaches the top of the stage.
        await view.AddScriptToExecuteOnDocumentCreatedAsync(
            "addEventListener('keydown',e=>{if(e.key==='F11'||e.key==='Escape'){e.preventDefault();" +
            "window.chrome&&chrome.webview&&chrome.webview.postMessage(JSON.stringify({t:'key',k:e.key}));}},true);" +
            "(()=>{let last=0;addEventListener('mousemove',e=>{if(e.clientY<70&&Date.now()-last>1500){last=Date.now();" +
            "window.chrome&&chrome.webview&&chrome.webview.postMessage(JSON.stringify({t:'top'}));}},true);})();");
    }

    /// <summary>
    /// One environment, created on first use and cached in the static field, serves every player
    /// page; its user data folder sits under AppConfig.DataDir.
    /// </summary>
    public static async Task<CoreWebView2Environment> SharedEnv() =>
        env ??= await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppConfig.DataDir, "WebView2"));
    private static CoreWebView2Environment? env;

    private void Select(int index, int position)
    {
        selected = index;
        var source = sources[index];
        var url = Json.Str(source, "url");
        // A new source starts not ready, so its own early errors can still move on to the next
        // source.
        ready = false;

        // Non-https URLs are skipped through NextSource, which may call back into Select for the
        // following entry.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            NextSource();
            return;
        }

        // Any kind other than "embed" is treated as a direct stream.
        isVideo = Json.Str(source, "kind") != "embed";
        // Mark watched is offered only for embeds, because direct streams report their own
        // progress.
        watched.Visibility = isVideo ? Visibility.Collapsed : Visibility.Visible;

        if (isVideo)
        {
            loader.Visibility = Visibility.Collapsed;
            web.Visibility = Visibility.Visible;
            web.NavigateToString(VideoHtml(url, Json.Str(source, "subtitle_url"), position));
        }
        else
        {
            // The host is stored before navigating so the NavigationStarting filter already allows
            // the first request.
            embedHost = new Uri(url).Host.ToLowerInvariant();
            loader.Visibility = Visibility.Visible;
            web.Visibility = Visibility.Hidden;
            web.CoreWebView2.Navigate(url);
            // Embeds send no time reports, so a started record is posted in the background
            // instead.
            _ = RecordStarted();
        }
    }

    private void NextSource()
    {
        // Later sources resume at the last reported position, clamped to zero; after the final
        // source the retry button starts again from source 0.
        if (selected + 1 < sources.Length)
        {
            Select(selected + 1, Math.Max(0, lastPos));
            return;
        }
        loader.Visibility = Visibility.Collapsed;
        ShowError("This title can’t be played right now",
            "Every source failed to load. Try again later or report it from the title page.",
            () => { Select(0, lastPos); return Task.CompletedTask; }, "Try again");
    }

    private void OnMessage(string raw)
    {
        try
        {
            // Any malformed or unexpected message is dropped by the empty catch rather than
            // failing the page.
            var d = JsonDocument.Parse(raw).RootElement;
            switch (Json.Str(d, "t"))
            {
                case "time":
                    lastPos = Json.Int(d, "pos");
                    lastDur = Json.Int(d, "dur");
                    ready = true;
                    // The script reports about every 5 seconds while playing, so at most roughly
                    // every third report triggers a save.
                    if ((DateTime.Now - lastSave).TotalSeconds >= 15)
                        _ = SaveProgress();
                    break;
                case "playing":
                    ready = true;
                    break;
                case "error":
                    // Errors after playback has begun are ignored; only a source that never
                    // started is abandoned.
                    if (!ready)
                        NextSource();
                    break;
                case "ended":
                    _ = SaveProgress();
                    break;
                case "next":
                    PlayNext();
                    break;
                case "fs":
                    Nav.Window?.ToggleFullScreen();
                    break;
                case "top":
                    // Only while the window owns the screen.
                    if (Nav.Window is { IsFullScreen: true } fsWin)
                        fsWin.ShowExitHint();
                    break;
                case "key":
                {
                    var key = Json.Str(d, "k");
                    // F11 always toggles full screen; Escape leaves full screen when active and
                    // otherwise navigates back.
                    if (key == "F11" || Nav.Window?.IsFullScreen == true)
                        Nav.Window?.ToggleFullScreen();
                    else if (key == "Escape")
                        Nav.Back();
                    break;
                }
            }
        }
        catch
        {
        }
    }

    private async Task SaveProgress()
    {
        // Nothing is saved for embeds, when signed out, before a duration is known or when the
        // position has not changed since the last save.
        if (!isVideo || !Api.Shared.SignedIn || lastDur <= 0 || lastPos == savedPos)
            return;
        // The time and position are recorded before the request, so a failed post is not retried
        // for the same position; ApiException is swallowed.
        lastSave = DateTime.Now;
        savedPos = lastPos;
        try
        {
            await Api.Shared.PostAsync("progress", new()
            {
                ["id"] = id.ToString(), ["episode"] = episode.ToString(),
                ["position"] = lastPos.ToString(), ["duration"] = lastDur.ToString()
            });
        }
        catch (ApiException)
        {
        }
    }

    private async Task RecordStarted()
    {
        if (!Api.Shared.SignedIn)
            return;
        try
        {
            // Position 1 with duration 0 and started=1 marks the title as begun without a real
            // playback position.
            await Api.Shared.PostAsync("progress", new()
            {
                ["id"] = id.ToString(), ["episode"] = episode.ToString(), ["started"] = "1",
                ["position"] = "1", ["duration"] = "0"
            });
        }
        catch (ApiException)
        {
        }
    }

    private async Task MarkWatched()
    {
        // When the sign-in check fails, the method stops before anything is posted.
        if (!await Nav.RequireSignIn("Sign in to keep track of what you’ve watched."))
            return;
        if (embedWatched)
        {
            if (nextEpisode > 0) PlayNext();
            return;
        }
        await Api.Shared.PostAsync("mark_watched", new()
        {
            ["id"] = id.ToString(), ["episode"] = episode.ToString(), ["watched"] = "1"
        });
        embedWatched = true;
        // With a next episode the label reads "Watched · next", hinting that the next press plays
        // it.
        Label(watched, nextEpisode > 0 ? "Watched · next" : "Watched");
        Nav.Toast("Marked as watched");
    }

    private void PlayNext()
    {
        if (nextEpisode <= 0)
            return;
        // Progress is saved against this page's episode before the page is swapped for one playing
        // nextEpisode.
        _ = SaveProgress();
        Nav.Window?.Replace(new PlayerPage(id, nextEpisode));
    }

    public override void Hidden()
    {
        _ = SaveProgress();
        try
        {
            // Navigating away stops playback in the control; errors here are ignored.
            web.CoreWebView2?.Navigate("about:blank");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Player document. It loads hls.js for HLS streams and adds the
    /// auto-next countdown.
    /// </summary>
    private string VideoHtml(string url, string subtitle, int start)
    {
        // Encodes values placed into HTML attributes and text so quotes and angle brackets cannot
        // break the markup.
        static string E(string s) => System.Net.WebUtility.HtmlEncode(s);
        // HLS is detected by ".m3u8" anywhere in the URL; other URLs go straight into the video
        // element's src attribute.
        var hls = url.Contains(".m3u8", StringComparison.OrdinalIgnoreCase);
        // Only https subtitle URLs get a track element; anything else means no subtitles.
        var track = subtitle.StartsWith("https://")
            ? "<track kind=\"subtitles\" src=\"" + E(subtitle) + "\" srclang=\"en\" label=\"English\" default>" : "";
        var hasNext = nextEpisode > 0 ? "true" : "false";
        // Invariant formatting keeps the number a valid script literal; the script seeks only when
        // start is over 5 seconds and more than 30 seconds before the end, so start 600 in a
        // 2700-second video resumes with a "Resuming at 10:00" toast.
        var startText = start.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // The script posts "playing" once, "time" every 5 seconds while playing and on pause,
        // "error" from the element or a fatal hls.js error, "ended", "next" after a 10-second
        // countdown or the button, and "fs" on double click; without hls.js support the URL is set
        // as the native source, and fmt turns 3725 into "1:02:05".
        return "<!doctype html><html><head><meta charset='utf-8'><style>" +
            "html,body{margin:0;height:100%;background:#000;overflow:hidden;font-family:'Segoe UI',sans-serif;color:#F4EFE4}" +
            "video{width:100%;height:100%;object-fit:contain;background:#000;outline:none}" +
            "#load{position:fixed;inset:0;display:flex;flex-direction:column;align-items:center;justify-content:center;background:#000;transition:opacity .25s}" +
            "#load.veil{background:rgba(0,0,0,.4)}#load.off{opacity:0;pointer-events:none}" +
            ".ring{width:76px;height:76px;border-radius:50%;position:relative;background:conic-gradient(from 0deg,rgba(247,190,80,0),#F2B84B 75%,#F2B84B);" +
            "-webkit-mask:radial-gradient(farthest-side,transparent calc(100% - 4px),#000 calc(100% - 4px));animation:spin 1.1s linear infinite}" +
            ".track{position:absolute;width:76px;height:76px;border-radius:50%;box-shadow:inset 0 0 0 4px rgba(255,255,255,.12)}" +
            ".glyph{position:absolute;width:0;height:0;border-left:20px solid #F2B84B;border-top:12px solid transparent;border-bottom:12px solid transparent;margin-left:6px;animation:pulse .76s ease-in-out infinite alternate}" +
            ".stack{position:relative;width:76px;height:76px;display:flex;align-items:center;justify-content:center}" +
            "#lt{margin-top:20px;font-weight:700;font-size:16px}#ls{margin-top:4px;font-size:11px;letter-spacing:.16em;color:#A8A196;font-weight:700}" +
            "@keyframes spin{to{transform:rotate(360deg)}}@keyframes pulse{from{opacity:.45}to{opacity:1}}" +
            "#toast{position:fixed;left:50%;bottom:90px;transform:translateX(-50%);background:rgba(16,17,21,.92);border:1px solid rgba(255,255,255,.16);padding:10px 16px;border-radius:12px;font-size:14px;opacity:0;transition:opacity .3s}" +
            "#next{position:fixed;right:28px;bottom:90px;display:none;background:rgba(16,17,21,.94);border:1px solid rgba(255,255,255,.16);border-radius:16px;padding:16px 18px;min-width:260px}" +
            "#next b{display:block;font-size:12px;letter-spacing:.14em;color:#F2B84B;margin-bottom:10px}#next button{font:inherit;font-weight:700;border:0;border-radius:10px;padding:10px 16px;cursor:pointer;margin-right:8px}" +
            "#go{background:#F2B84B;color:#1A1204}#stay{background:rgba(255,255,255,.1);color:#F4EFE4}" +
            "</style></head><body>" +
            // controlslist keeps the video element's own fullscreen button out of the bar. With a
            // subtitle track the video asks for CORS, or the track from another origin won't load.
            $"<video id='v' controls autoplay playsinline controlslist='nofullscreen nodownload' disablepictureinpicture{(track.Length > 0 ? " crossorigin='anonymous'" : "")}{(hls ? "" : " src=\"" + E(url) + "\"")}>{track}</video>" +
            "<div id='load'><div class='stack'><div class='track'></div><div class='ring'></div><div class='glyph'></div></div><div id='lt'>" + E(loaderTitle.Text) + "</div><div id='ls'>LOADING</div></div>" +
            "<div id='toast'></div>" +
            "<div id='next'><b>UP NEXT</b><button id='go'>Next episode</button><button id='stay'>Stay</button></div>" +
            (hls ? "<script src=\"https://cdn.example/assets/hls.min.js\"></script>" : "") +
            "<script>const v=document.getElementById('v'),L=document.getElementById('load');let first=true;const start=" + startText + ",hasNext=" + hasNext + ";let count=0,timer=null;" +
            "function post(o){try{chrome.webview.postMessage(JSON.stringify(o));}catch(e){}}" +
            "function toast(m){let t=document.getElementById('toast');t.textContent=m;t.style.opacity=1;setTimeout(()=>t.style.opacity=0,2600);}" +
            (hls
                ? "if(window.Hls&&Hls.isSupported()){const h=new Hls();h.loadSource(" + System.Text.Json.JsonSerializer.Serialize(url) + ");h.attachMedia(v);" +
                  "h.on(Hls.Events.ERROR,(e,d)=>{if(d.fatal)post({t:'error'});});}else{v.src=" + System.Text.Json.JsonSerializer.Serialize(url) + ";}"
                : "") +
            "v.addEventListener('loadedmetadata',()=>{if(start>5&&start<v.duration-30){v.currentTime=start;toast('Resuming at '+fmt(start));}});" +
            "v.addEventListener('waiting',()=>{if(!first){L.className='veil';}});" +
            "v.addEventListener('playing',()=>{if(first)post({t:'playing'});first=false;L.className='off';});" +
            "v.addEventListener('error',()=>post({t:'error'}));" +
            "v.addEventListener('dblclick',e=>{e.preventDefault();post({t:'fs'});});" +
            "v.addEventListener('ended',()=>{post({t:'ended'});if(hasNext){const n=document.getElementById('next'),go=document.getElementById('go');n.style.display='block';count=10;go.textContent='Next episode in 10';" +
            "timer=setInterval(()=>{count--;go.textContent='Next episode in '+count;if(count<=0){clearInterval(timer);post({t:'next'});}},1000);}});" +
            "document.getElementById('go').onclick=()=>{clearInterval(timer);post({t:'next'});};" +
            "document.getElementById('stay').onclick=()=>{clearInterval(timer);document.getElementById('next').style.display='none';};" +
            "setInterval(()=>{if(!v.paused&&v.duration>0)post({t:'time',pos:Math.floor(v.currentTime),dur:Math.floor(v.duration)});},5000);" +
            "v.addEventListener('pause',()=>{if(v.duration>0)post({t:'time',pos:Math.floor(v.currentTime),dur:Math.floor(v.duration)});});" +
            "addEventListener('keydown',e=>{if(e.key===' '&&document.activeElement!==v){e.preventDefault();v.paused?v.play():v.pause();}if(e.key==='ArrowRight')v.currentTime+=10;if(e.key==='ArrowLeft')v.currentTime-=10;});" +
            "function fmt(s){s=Math.floor(s);const h=Math.floor(s/3600),m=Math.floor(s%3600/60),x=('0'+s%60).slice(-2);return h?h+':'+('0'+m).slice(-2)+':'+x:m+':'+x;}" +
            "</script></body></html>";
    }
}
