/*
 * Stores string and integer settings as per-user registry values under one fixed key, and swallows
 * every registry failure.
 */
using System.Globalization;
using Microsoft.Win32;
using ObbeRo.Core.Settings;

namespace Printing.Classes;

/// <summary>Per-user settings store kept under a fixed registry key.</summary>
public sealed class RegistrySettingsStore : ISettingsStore
{
    private const string SubKeyName = @"Software\ObbeRo\Settings";

    public string GetString(string name, string fallback)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(SubKeyName);
            // A missing key or value yields the fallback.
            return key?.GetValue(name)?.ToString() ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    public void SetString(string name, string value)
    {
        try
        {
            // CreateSubKey opens the key, or creates it if absent; write failures are ignored, so
            // a setting may silently not persist.
            using var key = Registry.CurrentUser.CreateSubKey(SubKeyName);
            key?.SetValue(name, value, RegistryValueKind.String);
        }
        catch
        {
        }
    }

    public int GetInt(string name, int fallback)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(SubKeyName);
            var value = key?.GetValue(name);
            // Conversion uses the invariant culture, so a stored text value such as "42" also
            // reads back; data that cannot be converted throws into the catch and returns the
            // fallback.
            return value is null ? fallback : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            return fallback;
        }
    }

    public void SetInt(string name, int value)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(SubKeyName);
            key?.SetValue(name, value, RegistryValueKind.DWord);
        }
        catch
        {
        }
    }
}
