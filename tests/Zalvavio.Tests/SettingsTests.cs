/*
 * Settings reads settings.json and falls back to settings.json.bak when the main file is missing
 * or damaged. Each test deletes both files and clears the store's private static state, so the
 * next read loads from disk again.
 */
using System.Reflection;

namespace Zalvavio.Tests;

public class SettingsTests : IDisposable
{
    static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalvavio");
    static readonly string Main = Path.Combine(Folder, "settings.json");

    // The store loads once per process; each test starts it afresh from the files it lays down.
    static void Reload()
    {
        // This resets three private fields, cache, unreadable and broken, by name through
        // reflection. If any of them is renamed, GetField returns null and every test fails here.
        foreach (var (name, value) in new (string, object?)[] { ("cache", null), ("unreadable", false), ("broken", false) })
            typeof(Program).Assembly.GetType("Zalvavio.Settings")!.GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, value);
    }

    public SettingsTests()
    {
        Directory.CreateDirectory(Folder);
        foreach (var f in new[] { Main, Main + ".bak" }) File.Delete(f);
        Reload();
    }

    public void Dispose() => Reload();

    [Fact]
    public void ADamagedFileFallsBackToTheBackupAndSkipsNonStrings()
    {
        File.WriteAllText(Main, "{ not json");
        File.WriteAllText(Main + ".bak", """{"theme":"dark","count":5}""");
        Assert.Equal("dark", Settings.Theme);
        // The non-string value "count" is skipped, so Get returns null.
        Assert.Null(Settings.Get("count"));
        // The damaged file is not kept as the backup when the next write replaces it.
        Settings.Set("startPage", "overview");
        // The first write rebuilds the main file from the backup's values.
        Assert.Contains("\"theme\":\"dark\"", File.ReadAllText(Main));
        // The backup keeps its old contents rather than the damaged main file's text.
        Assert.Contains("\"count\":5", File.ReadAllText(Main + ".bak"));
    }

    [Fact]
    public void AMissingFileFallsBackToTheBackupAndIsWrittenAgain()
    {
        File.WriteAllText(Main + ".bak", """{"theme":"dark"}""");
        Assert.Equal("dark", Settings.Theme);
        Settings.Set("startPage", "overview");
        Assert.Contains("\"startPage\":\"overview\"", File.ReadAllText(Main));
    }

    [Fact]
    public void AnUnreadableFileIsNeverOverwritten()
    {
        const string original = """{"theme":"light"}""";
        File.WriteAllText(Main, original);
        // FileShare.None blocks the store's read, so Theme comes back null. Set then changes only
        // the value held in memory.
        using (new FileStream(Main, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Assert.Null(Settings.Theme);
            Settings.Set("theme", "dark");
            Assert.Equal("dark", Settings.Theme);
        }
        // Once the lock is released, the file still holds its original text, so Set never wrote to
        // the file it could not read.
        Assert.Equal(original, File.ReadAllText(Main));
    }

    [Fact]
    public void TheScreenCaptureKeyIsOffUntilAgreedTo() => Assert.False(Settings.ScreenHotKey);
}
