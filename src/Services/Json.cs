/*
 * Provides the API layer's error type, lenient readers for JsonElement fields, and the server
 * address and data folder. Api throws ApiException with the HTTP status, uses Json to read replies
 * that may send numbers as strings, and builds URLs and disk paths from AppConfig.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace ElriLor.Windows.Services;

public class ApiException : Exception
{
    /// <summary>
    /// The HTTP code of a failed reply; it stays 0 for timeouts and unreachable-server errors, so
    /// PostAsync's 403 retry skips them.
    /// </summary>
    public int Status { get; }
    public ApiException(string message, int status = 0) : base(message) => Status = status;
}

/// <summary>Defensive JsonElement access: the API mixes numbers and numeric strings freely.</summary>
public static class Json
{
    public static string Str(JsonElement o, string k, string def = "")
    {
        // A missing key, a non-object, or a null, array or object value gives def.
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(k, out var v)) return def;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? def,
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => def
        };
    }

    public static int Int(JsonElement o, string k, int def = 0)
    {
        var s = Str(o, k);
        // Integer text parses directly; otherwise decimals truncate toward zero, so "3.9" gives 3,
        // while "true" or "" gives def.
        return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n
             : double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (int)d : def;
    }

    public static double? Dbl(JsonElement o, string k)
        => double.TryParse(Str(o, k), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    public static bool Bool(JsonElement o, string k)
    {
        var s = Str(o, k);
        // Only "true" and "1" count, so a string "yes" or the number 1.0 reads false.
        return s == "true" || s == "1";
    }

    public static bool Has(JsonElement o, string k)
        => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.Null;

    public static JsonElement? Obj(JsonElement o, string k)
        => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;

    public static IEnumerable<JsonElement> Arr(JsonElement o, string k)
        => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();
}

/// <summary>Where this build points and where it keeps its cookies and cache.</summary>
public static class AppConfig
{
    /// <summary>The environment variable ELRILOR_SITE_URL, when set, points the app at another server.</summary>
    public static readonly string SiteUrl = Environment.GetEnvironmentVariable("ELRILOR_SITE_URL") ?? "https://selnono.example/";
    /// <summary>
    /// Relies on SiteUrl ending in a slash, as the default does.
    /// </summary>
    public static string MobileApi => $"{SiteUrl}api/mobile.php";
    public const string Version = "3.5.1";
    public const int Build = 11;
    public const string UserAgent = $"ElriLorWindows/{Version}";

    public static string DataDir
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElriLor");
            // Runs on every read, so callers can write into the folder without checking it exists.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
