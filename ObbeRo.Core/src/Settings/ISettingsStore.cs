namespace ObbeRo.Core.Settings;

/// <summary>Where the app keeps its settings: a JSON file on the Mac, the registry on Windows.</summary>
public interface ISettingsStore
{
    string GetString(string name, string fallback);
    void SetString(string name, string value);
    int GetInt(string name, int fallback);
    void SetInt(string name, int value);
}
