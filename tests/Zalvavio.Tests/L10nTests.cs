
/*
 * Load swaps the process-wide table. Every test that loads a language restores the default in
 * finally, so tests running later see untranslated text.
 */
namespace Zalvavio.Tests;

// L10n.T is what Ui.Text and the tree sweep (L10n.Watch) put every shown string through.
public class L10nTests
{
    [Fact]
    public void EnglishTableTranslatesTheShell()
    {
        try
        {
            L10n.Load("en");
            Assert.Equal("Lock ledger", L10n.T("锁定账本"));
            Assert.Equal("New ledger…", L10n.T("新建账簿…"));
            // Title-bar tooltip and status-bar label, as the window builds them.
            Assert.Equal("Back (Alt+←)", L10n.T("后退（Alt+←）"));
            // The label key is built by concatenation and ends with a full-width colon. The
            // translation must keep it as ": ".
            Assert.Equal("Assets: ", L10n.T("资产" + "："));
            // Only the known prefix is translated; the free text after it passes through
            // unchanged.
            Assert.Equal("Something went wrong: disk full", L10n.T("出了点问题：disk full"));
            // The number embedded in the phrase is carried into the English text.
            Assert.Equal("After 15 idle minutes", L10n.T("闲置 15 分钟后"));
            Assert.Equal("Tue, Mar 5, 2024", L10n.T("2024年3月5日 星期二"));
        }
        finally { L10n.Load(""); }
    }

    [Fact]
    public void TraditionalTableKeepsChineseDates()
    {
        try
        {
            // The Traditional table must leave full Chinese dates unchanged instead of
            // reformatting them.
            L10n.Load("zh-Hant");
            Assert.Equal("2024年3月5日 星期二", L10n.T("2024年3月5日 星期二"));
        }
        finally { L10n.Load(""); }
    }

    [Fact]
    public void DefaultLanguageChangesNothing()
    {
        L10n.Load("en");
        // Loading null after English returns to the default: translation is off, Language is
        // empty, and T returns its input.
        L10n.Load(null);
        Assert.False(L10n.On);
        Assert.Equal("", L10n.Language);
        Assert.Equal("锁定账本", L10n.T("锁定账本"));
        Assert.Equal("2024年3月5日 星期二", L10n.T("2024年3月5日 星期二"));
    }
}
