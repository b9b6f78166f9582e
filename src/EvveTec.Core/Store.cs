/*
 * Keeps the app's files in one directory and reads and writes them as JSON, swallowing every error
 * instead of passing it to callers. The static constructor fixes the root, using the EVVETEC_DATA
 * variable when it is non-empty, and creates that directory. Every file operation takes the same
 * lock, so reads, writes and log appends within this process do not interleave.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvveTec.Core;

/// <summary>
/// Plain local store under %LOCALAPPDATA%\EvveTec, kept as JSON documents.
/// EVVETEC_DATA overrides the root.
/// </summary>
public static class Store
{
    public static readonly string Root;
    public static readonly JsonSerializerOptions Json;
    private static readonly object Gate = new();

    static Store()
    {
        var dir = Environment.GetEnvironmentVariable("EVVETEC_DATA");
        Root = (dir is { Length: > 0 }) ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvveTec");
        Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        };
        Directory.CreateDirectory(Root);
    }

    /// Append-only diagnostic log; rotates at 512 KB; never throws.
    public static void Log(string line)
    {
        try
        {
            var path = Path.Combine(Root, "player.log");
            lock (Gate)
            {
                // Past 512 KB the log is renamed to player.log.1, replacing any earlier one, so
                // this code keeps at most two log files.
                if (File.Exists(path) && new FileInfo(path).Length > 512 * 1024)
                    File.Move(path, path + ".1", overwrite: true);
                File.AppendAllText(path, $"{DateTime.Now:HH:mm:ss.fff} {line}\n");
            }
        }
        catch { /* best effort */ }
    }

    public static T Load<T>(string file, T fallback = default!)
    {
        try
        {
            var path = Path.Combine(Root, file);
            if (!File.Exists(path)) return fallback;
            lock (Gate)
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) ?? fallback;
        }
        catch { return fallback; }
    }

    public static void Save<T>(string file, T value)
    {
        try
        {
            var path = Path.Combine(Root, file);
            var tmp = path + ".tmp";
            lock (Gate)
            {
                // Writing to a .tmp sibling and then moving it over the target keeps a failed
                // write from leaving a half-written file in place.
                File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json));
                File.Move(tmp, path, overwrite: true);
            }
        }
        catch { /* best effort */ }
    }
}
