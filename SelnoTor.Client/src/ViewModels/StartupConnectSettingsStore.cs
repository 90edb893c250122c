/*
 * Persists a single startup-connect flag as indented JSON in a folder under the user's local
 * application data. Loading falls back to false when the file is missing, unreadable or malformed.
 * Saving reports failure by returning false instead of throwing.
 */
using System;
using System.IO;
using System.Text.Json;

namespace SelnoTor.Client.ViewModels;

internal static class StartupConnectSettingsStore
{
    private static string SettingsDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelnoTor",
            "Client");

    private static string SettingsPath =>
        Path.Combine(SettingsDirectory, "startup-connect-settings.json");

    public static bool LoadStartupConnectEnabled()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return false;
            }

            var json = File.ReadAllText(SettingsPath);
            var settings = JsonSerializer.Deserialize<StartupConnectSettings>(json);
            // A JSON null literal deserializes to null, so it also yields false.
            return settings?.StartupConnectEnabled ?? false;
        }
        catch
        {
            return false;
        }
    }

    public static bool SaveStartupConnectEnabled(bool enabled)
    {
        try
        {
            // Creates the folder before the write so that the first save can succeed; an existing
            // folder is left as it is.
            Directory.CreateDirectory(SettingsDirectory);
            var json = JsonSerializer.Serialize(
                new StartupConnectSettings { StartupConnectEnabled = enabled },
                new JsonSerializerOptions { WriteIndented = true });
            // Replaces any earlier file as a whole.
            File.WriteAllText(SettingsPath, json);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private sealed class StartupConnectSettings
    {
        public bool StartupConnectEnabled { get; set; }
    }
}
