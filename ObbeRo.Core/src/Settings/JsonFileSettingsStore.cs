using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObbeRo.Core.Printing;

namespace ObbeRo.Core.Settings;

/// <summary>
/// A settings store that keeps values in a JSON file on disk.
/// The file is small and written on every change, so no caching is needed,
/// and every read-modify-write is done under the store's own lock.
/// </summary>
public sealed class JsonFileSettingsStore(string path) : ISettingsStore
{
    readonly string path = path;
    readonly object gate = new();

    public string GetString(string name, string fallback)
        => Read()?[name] is { Type: not JTokenType.Null } token ? token.ToString() : fallback;

    public void SetString(string name, string value) => Write(name, value);

    /// <summary>Parses the stored value as a whole number, falling back when it is missing or not one.</summary>
    public int GetInt(string name, int fallback)
    {
        var token = Read()?[name];
        if (token is null) return fallback;
        // The value is parsed as text, so a stored "42" string also works, while 4.5 or a JSON
        // null falls back.
        return int.TryParse(token.ToString(),
            System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed : fallback;
    }

    public void SetInt(string name, int value) => Write(name, value);

    /// <remarks>Null means the file holds bytes that are not a settings object, so the read-modify-write in
    /// <see cref="Write"/> must not assume an empty object.</remarks>
    JObject? Read()
    {
        // C# locks are re-entrant, so Write can call Read while already holding this lock without
        // deadlocking.
        lock (gate)
        {
            // A missing file counts as an empty settings object. Unreadable text, or JSON whose
            // root is not an object, returns null instead.
            try { return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject(); }
            catch (Exception) { return null; }
        }
    }

    void Write(string name, JToken value)
    {
        lock (gate) // The whole read-modify-write: a second caller must not read the file mid-rewrite.
        {
            try
            {
                // Never write over bytes nobody could read: they are kept aside before starting afresh.
                var settings = Read();
                if (settings is null)
                {
                    // Overwriting means only the most recent unreadable file is kept as .bad.
                    File.Move(path, path + ".bad", overwrite: true);
                    ReceiptFileDestination.AppendDiagnostic($"{DateTime.Now:s} | settings | {path} could not be read; kept as {path}.bad");
                    settings = new JObject();
                }
                settings[name] = value;
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!); // The store's directory is created lazily, on the first setting written for a fresh install.
                var temp = path + ".tmp"; // Write then move rather than write in place: a concurrent reader sees the old file or the new one, never a torn one.
                File.WriteAllText(temp, settings.ToString(Formatting.Indented));
                File.Move(temp, path, overwrite: true);
            }
            catch (Exception exception)
            {
                // Failures are logged and swallowed, so setters never throw and the value is
                // simply not stored.
                ReceiptFileDestination.AppendDiagnostic($"{DateTime.Now:s} | settings | {name} was not saved | {exception.Message}");
            }
        }
    }
}
