/*
 * Keeps user preferences as string pairs in one JSON file and serves typed properties from an
 * in-memory copy. Read loads that copy once: it tries the main file, then the ".bak" copy, and
 * records whether the main file was unreadable or held bad JSON. Write changes the copy first,
 * then saves the whole set through a ".new" file. It skips saving when the main file was
 * unreadable. Every property maps its value to a string under a fixed key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Zalvavio;

/// <summary>
/// Per-user preferences, kept as a flat JSON object of strings under LocalAppData. Writes go through
/// a temporary file and keep the previous copy as a `.bak`, which is read when the main file is
/// damaged. A file that exists but cannot be read is never overwritten.
/// </summary>
internal static class Settings
{
    /// <summary>
    /// Filled by the first Read and shared by every getter and Write. Later changes made to the
    /// file by other processes are not seen.
    /// </summary>
    static Dictionary<string, string>? cache;
    /// <summary>
    /// Set when the main file exists but could not be read. While set, Write keeps changes in
    /// memory only, so the file is not replaced by defaults.
    /// </summary>
    static bool unreadable;
    /// <summary>
    /// Set when the main file held invalid JSON, so Write discards it instead of keeping it as the
    /// backup. Cleared after a successful save.
    /// </summary>
    static bool broken;

    static string File => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalvavio", "settings.json");

    static Dictionary<string, string>? Parse(string file)
    {
        // A top-level array or literal gives null, and Read then moves on to the next file.
        if (JsonNode.Parse(System.IO.File.ReadAllText(file)) is not JsonObject json)
            return null;
        var values = new Dictionary<string, string>();
        foreach (var (key, node) in json)
        {
            // Only string values are kept. A number or nested object under a key is dropped and
            // lost on the next save.
            if (node is JsonValue value && value.TryGetValue<string>(out var text))
                values[key] = text;
        }
        return values;
    }

    static Dictionary<string, string> Read()
    {
        if (cache != null) return cache;
        // With neither file present, the result is empty defaults and both flags stay false.
        if (!System.IO.File.Exists(File) && !System.IO.File.Exists(File + ".bak"))
            return cache = new();

        foreach (var path in new[] { File, File + ".bak" })
        {
            // Only IOException is retried, up to three times. Any other outcome, a missing file
            // among them, ends the attempts on this file.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    var values = Parse(path);
                    if (values != null) return cache = values;
                }
                catch (JsonException)
                {
                    // Bad JSON ends the attempts on this file. The loop then falls through to the
                    // backup.
                    if (path == File) broken = true;
                }
                catch (FileNotFoundException)
                {
                }
                catch (IOException)
                {
                    // Another process may be holding the file for a moment.
                    Thread.Sleep(60);
                    // The third IOException on the main file marks it unreadable. The continue
                    // then ends the loop because attempt reaches 3.
                    if (attempt == 2 && path == File) unreadable = true;
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    // Access denial is not retried.
                    if (path == File) unreadable = true;
                }
                break;
            }
            // An unreadable main file stops the search before the backup is read, so defaults are
            // used for this session.
            if (unreadable) break;
        }
        return cache = new();
    }

    static void Write(string key, string? value)
    {
        try
        {
            var values = Read();
            // Null is stored as "", so a string getter later returns "" rather than null for that
            // key.
            values[key] = value ?? "";
            // The change stays in the cache, so it holds for the rest of the session even when it
            // is not saved.
            if (unreadable) return;

            var json = new JsonObject();
            foreach (var (k, v) in values)
                json[k] = v;

            Directory.CreateDirectory(Path.GetDirectoryName(File)!);
            string temp = File + ".new";
            System.IO.File.WriteAllText(temp, json.ToJsonString());
            // A damaged file is not worth keeping as the backup.
            if (System.IO.File.Exists(File) && !broken)
                System.IO.File.Replace(temp, File, File + ".bak");
            else
                System.IO.File.Move(temp, File, overwrite: true);
            broken = false;
        }
        catch { }
    }

    public static string? Get(string key) => Read().GetValueOrDefault(key);

    public static void Set(string key, string? value) => Write(key, value);

    public static string? LastLedger
    {
        get => Read().GetValueOrDefault("lastLedger");
        set => Write("lastLedger", value);
    }

    public static IReadOnlyList<string> Ledgers
    {
        // Entries are separated by newlines. Empty entries are dropped, and names that differ only
        // in case keep their first spelling, so "A\na\n\nB" reads as [A, B].
        get => Read().GetValueOrDefault("ledgers")?
                   .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                   .Distinct(StringComparer.OrdinalIgnoreCase)
                   .ToList()
               ?? new List<string>();
        set => Write("ledgers", string.Join('\n', value));
    }

    public static string? Theme
    {
        get => Read().GetValueOrDefault("theme");
        set => Write("theme", value);
    }

    public static string? Style
    {
        get => Read().GetValueOrDefault("style");
        set => Write("style", value);
    }

    public static bool Animations
    {
        // Missing or any value other than "off" counts as on.
        get => Read().GetValueOrDefault("animations") != "off";
        set => Write("animations", value ? "on" : "off");
    }

    public static bool ImportGainToCost
    {
        get => Read().GetValueOrDefault("importGainToCost") == "1";
        set => Write("importGainToCost", value ? "1" : "");
    }

    public static string HoldingGrouping
    {
        // A missing or empty value falls back to "category".
        get => Read().GetValueOrDefault("investHoldingGrouping") is { Length: > 0 } grouping ? grouping : "category";
        set => Write("investHoldingGrouping", value);
    }

    public static HashSet<string> CollapsedInvestGroups
    {
        get
        {
            var groups = new HashSet<string>();
            foreach (var group in (Read().GetValueOrDefault("collapsedInvestGroups") ?? "")
                         .Split(',', StringSplitOptions.RemoveEmptyEntries))
                groups.Add(group);
            return groups;
        }
        // Sorted so that equal sets give equal strings, so {b, a} is stored as "a,b".
        set => Write("collapsedInvestGroups", string.Join(',', value.Order()));
    }

    public static bool RatesExpanded
    {
        get => Read().GetValueOrDefault("ratesExpanded") == "1";
        set => Write("ratesExpanded", value ? "1" : "");
    }

    public static string? WindowSize
    {
        get => Read().GetValueOrDefault("windowSize");
        set => Write("windowSize", value);
    }

    public static string? WindowPosition
    {
        get => Read().GetValueOrDefault("windowPosition");
        set => Write("windowPosition", value);
    }

    public static bool WindowMaximized
    {
        get => Read().GetValueOrDefault("windowMaximized") == "1";
        set => Write("windowMaximized", value ? "1" : "");
    }

    public static string? StartPage
    {
        get => Read().GetValueOrDefault("startPage");
        set => Write("startPage", value);
    }

    public static bool ScreenHotKey
    {
        // Off unless the stored value is exactly "on".
        get => Read().GetValueOrDefault("screenHotKey") == "on";
        set => Write("screenHotKey", value ? "on" : "off");
    }

    public static string? Language
    {
        get => Read().GetValueOrDefault("language");
        set => Write("language", value);
    }

    /// <summary>Minutes of inactivity before the ledger locks; 0 means never.</summary>
    public static int AutoLockMinutes
    {
        // Missing, non-numeric, zero or negative values all read as 0. Values of 0 or less are
        // stored as "".
        get => int.TryParse(Read().GetValueOrDefault("autoLockMinutes"), out var minutes) && minutes > 0 ? minutes : 0;
        set => Write("autoLockMinutes", value > 0 ? value.ToString(CultureInfo.InvariantCulture) : "");
    }

    public static bool AutoLockOnSleep
    {
        get => Read().GetValueOrDefault("autoLockOnSleep") == "1";
        set => Write("autoLockOnSleep", value ? "1" : "");
    }

    public static bool Registered
    {
        get => Read().GetValueOrDefault("registered") == "1";
        set => Write("registered", value ? "1" : "");
    }

    public static bool FiguresHidden
    {
        get => Read().GetValueOrDefault("figuresHidden") == "1";
        set => Write("figuresHidden", value ? "1" : "");
    }

    public static string? UpdateChecked
    {
        get => Read().GetValueOrDefault("updateChecked");
        set => Write("updateChecked", value);
    }

    public static string? SkippedVersion
    {
        get => Read().GetValueOrDefault("skippedVersion");
        set => Write("skippedVersion", value);
    }

    public static string? DeviceId
    {
        get => Read().GetValueOrDefault("deviceID");
        set => Write("deviceID", value);
    }
}
