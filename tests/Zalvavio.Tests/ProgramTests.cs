/*
 * TakeOpenRequest reads the ledger path written to open-request.txt, which sits under the
 * redirected application-data folder.
 */
namespace Zalvavio.Tests;

public class ProgramTests
{
    static string RequestFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalvavio", "open-request.txt");

    static void Request(string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RequestFile)!);
        File.WriteAllText(RequestFile, text);
    }

    [Fact]
    public void AWrittenRequestIsTakenOnce()
    {
        // The ledger file must exist for its path to be returned.
        var ledger = Path.Combine(TestEnvironment.DataHome, "book.mldg");
        File.WriteAllText(ledger, "");
        Request(ledger + "\n");
        // The trailing newline is trimmed from the returned path.
        Assert.Equal(ledger, Program.TakeOpenRequest());
        // The first call consumed the request, so the second finds none.
        Assert.Null(Program.TakeOpenRequest());
    }

    [Theory]
    [InlineData("")]
    [InlineData("/nowhere/gone.mldg")]
    public void AnEmptyOrVanishedRequestGivesNullAndIsCleared(string text)
    {
        Request(text);
        Assert.Null(Program.TakeOpenRequest());
        // The request file is deleted even when its text is empty or names a missing file.
        Assert.False(File.Exists(RequestFile));
    }
}
