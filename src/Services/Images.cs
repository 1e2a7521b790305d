/*
 * Fetches remote https images and turns them into frozen WPF bitmaps, then paints them into Image
 * and Border controls with a short fade-in. GetAsync looks in the memory dictionary, then in the
 * disk folder, then on the network. Concurrent requests for the same key share one task, and the
 * semaphore allows at most six loads at once. Memory entries are keyed by URL plus bucketed width,
 * while disk files are keyed by URL alone, so all widths share one download. Paint and Load store
 * the URL in the control's Tag before awaiting and drop results whose Tag has changed since.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using ElriLor.Windows.UI;

namespace ElriLor.Windows.Services;

/// <summary>
/// Two-tier image cache (memory + disk under the app data dir's cache\img) + decoded-at-size
/// bitmaps so scrolling a grid never re-downloads. Disk tier LRU-pruned to 500 MB.
/// </summary>
public static class Images
{
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly ConcurrentDictionary<string, BitmapSource> cache = new();
    /// <summary>
    /// In-flight loads by the same key, so callers arriving mid-load await the existing task
    /// instead of starting another download.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<BitmapSource?>> pending = new();
    private static readonly SemaphoreSlim gate = new(6);
    private static readonly string diskDir = Path.Combine(AppConfig.DataDir, "cache", "img");
    private const long DiskLimit = 500L * 1024 * 1024;

    static Images()
    {
        http.DefaultRequestHeaders.UserAgent.ParseAdd(AppConfig.UserAgent);
        try { Directory.CreateDirectory(diskDir); } catch { }
        // Pruning runs once per process, in the background, the first time any member of the class
        // is touched.
        Task.Run(PruneDisk);
    }

    private static string DiskPath(string url)
    {
        // SHA-1 of the UTF-8 URL gives 40 hex characters, a file name that is safe whatever
        // characters the URL holds.
        var h = Convert.ToHexString(SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(url)));
        return Path.Combine(diskDir, h + ".img");
    }

    private static void PruneDisk()
    {
        try
        {
            // Newest first, so the running total reaches the limit only on older files.
            var files = new DirectoryInfo(diskDir).GetFiles("*.img").OrderByDescending(f => f.LastWriteTimeUtc).ToList();
            long total = 0;
            foreach (var f in files)
            {
                total += f.Length;
                // The total keeps counting deleted files too, so once the newest files pass 500
                // MB, the file that crosses the limit and every older file are removed.
                if (total > DiskLimit) { try { f.Delete(); } catch { } }
            }
        }
        catch { }
    }

    public static double CacheSizeMb()
    {
        try
        {
            // Measures the whole cache folder, including siblings of the image folder such as the
            // api cache that ClearAll also removes.
            long total = new DirectoryInfo(Path.Combine(AppConfig.DataDir, "cache"))
                .EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            return total / 1048576.0;
        }
        catch { return 0; }
    }

    public static void ClearAll()
    {
        cache.Clear();
        try
        {
            foreach (var d in new[] { diskDir, Path.Combine(AppConfig.DataDir, "cache", "api") })
            {
                if (!Directory.Exists(d)) continue;
                Directory.Delete(d, true);
            }
        }
        catch { }
        // The image folder is recreated because later disk writes only write files into it and do
        // not create it.
        try { Directory.CreateDirectory(diskDir); } catch { }
    }

    /// <summary>Bitmap at bucketed decode width — cache hits never re-decode at a different size.</summary>
    public static BitmapSource? Cached(string? url, int decodeWidth)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        return cache.TryGetValue(url + "#" + Bucket(decodeWidth), out var bmp) ? bmp : null;
    }

    /// <summary>Memory → disk → network.</summary>
    public static async Task<BitmapSource?> GetAsync(string? url, int decodeWidth)
    {
        // Anything that is not https returns null without touching the cache.
        if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;
        var key = url + "#" + Bucket(decodeWidth);
        if (cache.TryGetValue(key, out var hit)) return hit;
        return await pending.GetOrAdd(key, _ => Task.Run(async () =>
        {
            await gate.WaitAsync();
            try
            {
                var file = DiskPath(url);
                byte[] bytes;
                if (File.Exists(file))
                {
                    bytes = await File.ReadAllBytesAsync(file);
                    // Touching the write time marks the file as recently used for PruneDisk's
                    // newest-first ordering.
                    try { File.SetLastWriteTimeUtc(file, DateTime.UtcNow); } catch { }
                }
                else
                {
                    bytes = await http.GetByteArrayAsync(url);
                    // Writing to a .tmp file and then moving it means a partly written file never
                    // sits under the real name; a failed write only loses the disk copy.
                    try { await File.WriteAllBytesAsync(file + ".tmp", bytes); File.Move(file + ".tmp", file, true); } catch { }
                }
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes everything at EndInit, so the MemoryStream is not read again
                // later.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // Decoding at the bucket width, not the requested width, keeps one bitmap per
                // bucket; a request for 300 decodes at 480.
                bmp.DecodePixelWidth = Bucket(decodeWidth);
                bmp.StreamSource = new MemoryStream(bytes);
                bmp.EndInit();
                // Freezing lets a bitmap built on a pool thread be used on the UI thread.
                bmp.Freeze();
                // Past 400 entries the whole memory tier is dropped rather than evicting single
                // entries.
                if (cache.Count > 400) cache.Clear();
                cache[key] = bmp;
                return (BitmapSource)bmp;
            }
            catch
            {
                // Any failure, from network or decode, deletes the disk copy so bad bytes are
                // downloaded again next time instead of being reused.
                try { File.Delete(DiskPath(url)); } catch { }
                return null;
            }
            finally
            {
                gate.Release();
                // Removing the pending entry after each attempt lets a later call retry a failed
                // URL.
                pending.TryRemove(key, out var _);
            }
        }));
    }

    /// <summary>Fade image into target; `fallback` covers a dead TMDB poster swap.</summary>
    public static async void Load(Image target, string? url, int decodeWidth, string fallback = "")
    {
        target.Tag = url;
        var bmp = await GetAsync(url, decodeWidth);
        // The fallback is tried only when it is set and differs from the primary URL, so a failing
        // URL is not fetched twice.
        if (bmp is null && fallback.Length > 0 && fallback != url) bmp = await GetAsync(fallback, decodeWidth);
        if (!Equals(target.Tag, url) || bmp is null) return;
        // Only a control that had no image fades in; swapping one image for another happens
        // instantly.
        bool first = target.Source is null;
        target.Source = bmp;
        if (first)
        {
            target.Opacity = 0;
            target.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(220)));
        }
    }

    /// <summary>Paint a poster Border. Decodes at the bucketed width.
    /// Cell with no poster → title gradient. Lookups re-check their tag after `await`;
    /// cache hits paint instantly with no animation; loading shows a gold ring,
    /// faded out once the image lands.</summary>
    public static async void Paint(Border target, string? url, int decodeWidth, string fallback, string? title)
    {
        target.Tag = url;
        var hit = Cached(url, decodeWidth);
        if (hit is not null)
        {
            // A recycled tile can still hold a ring from an earlier load.
            if (target.Child is Ring) target.Child = null; // recycled tile: stale loading ring must not linger
            var still = new ImageBrush(hit) { Stretch = Stretch.UniformToFill, AlignmentY = AlignmentY.Top };
            still.Freeze();
            target.Background = still;
            return;
        }
        target.Background = Ui.Loading();
        var ring = ShowRing(target);
        var bmp = await GetAsync(url, decodeWidth);
        if (bmp is null && fallback.Length > 0 && fallback != url) bmp = await GetAsync(fallback, decodeWidth);
        // A stale result leaves everything alone, including the ring, which the newer call owns.
        if (!Equals(target.Tag, url)) return;
        HideRing(target, ring);
        if (bmp is null)
        {
            target.Background = TitleGradient(title);
            return;
        }
        var brush = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill, AlignmentY = AlignmentY.Top, Opacity = 0 };
        target.Background = brush;
        brush.BeginAnimation(Brush.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(260)));
    }

    /// <summary>Sized gold ring centred on the loading tile; already-recycled cells skip it.</summary>
    private static Ring? ShowRing(Border target)
    {
        // Another kind of child means the cell holds other content, so no ring is added and null
        // tells HideRing there is nothing to fade.
        if (target.Child is not null && target.Child is not Ring) return null;
        if (target.Child is Ring existing) return existing;
        double w = double.IsNaN(target.Width) ? target.ActualWidth : target.Width;
        double h = double.IsNaN(target.Height) ? target.ActualHeight : target.Height;
        // One fifth of the shorter side, held between 26 and 56; a 180×270 tile gives 36, and an
        // unmeasured tile uses 400, giving 80, which is clamped to 56.
        double side = Math.Clamp(Math.Min(w > 0 ? w : 400, h > 0 ? h : 400) * 0.2, 26, 56);
        var ring = new Ring(side, side >= 40) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        target.Child = ring;
        return ring;
    }

    /// <summary>Fade the ring out, guarded so a tile recycled mid-fade keeps its new child.</summary>
    private static void HideRing(Border target, Ring? ring)
    {
        if (ring is null || !ReferenceEquals(target.Child, ring)) return;
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(200));
        // The check runs again at completion because the tile may get a new child during the 200
        // ms fade.
        fade.Completed += (_, _) => { if (ReferenceEquals(target.Child, ring)) target.Child = null; };
        ring.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>
    /// Maps any width to 240, 480, 960 or 1600; 2000 gives 1600, and zero or negative widths give
    /// 240.
    /// </summary>
    private static int Bucket(int w) => w <= 240 ? 240 : w <= 480 ? 480 : w <= 960 ? 960 : 1600;

    // ── Dependable covers ─────────────────────────────────────────────

    /// <summary>Deterministic saturated hero gradient per title hue —
    /// a dead poster must never show a flat grey box.</summary>
    public static Brush TitleGradient(string? title)
    {
        float[] hues = { 210, 265, 330, 18, 160, 190, 40, 290 };
        int hash = 0;
        // The hash wraps on overflow, and null or empty titles give 0, which selects hue 210.
        foreach (char c in title ?? "") hash = hash * 31 + c;
        // The remainder can be negative, so Abs keeps the index in 0–7; the title "A" hashes to
        // 65, 65 % 8 is 1, and the hue is 265.
        float h = hues[Math.Abs(hash % hues.Length)];
        var brush = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(1, 1) };
        brush.GradientStops.Add(new GradientStop(Hsv(h, 0.62, 0.62), 0));
        brush.GradientStops.Add(new GradientStop(Hsv((h + 28) % 360, 0.70, 0.32), 0.55));
        brush.GradientStops.Add(new GradientStop(Color.FromRgb(5, 6, 8), 1));
        brush.Freeze();
        return brush;
    }

    private static Color Hsv(double h, double s, double v)
    {
        // Standard HSV to RGB; for hue 210, s 0.62 and v 0.62, c is 0.3844, x is 0.1922 and m is
        // 0.2356.
        double c = v * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c;
        (double r, double g, double b) = h switch
        {
            < 60 => (c, x, 0.0),
            < 120 => (x, c, 0.0),
            < 180 => (0.0, c, x),
            < 240 => (0.0, x, c),
            < 300 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };
        // Continuing hue 210: the 180–240 branch gives (0, x, c), which becomes RGB 60, 109, 158.
        return Color.FromRgb((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
    }
}
