using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Zalvavio;

public sealed partial class MainWindow : Window
{
    async Task RefreshAndNetWorth()
    {
        await RefreshLeft(true);
        await ShowNetWorth();
    }

    async Task SelectModule(Location to)
    {
        // With no left panel yet, or a module the panel does not list, a full refresh and net
        // worth are needed.
        bool moduleChanged = CurrentLeft is null
            || !LeftModules.Any(m => m.Item1 == to.Module);
        // Read before navigating, so it compares against the page shown now. Two null accounts
        // also count as equal, which makes the move quiet.
        bool quiet = to.Account == (CurrentRight as AccountInvest)?.Account;

        if (to.Account is not null)
            await Go(new Location("data", "import", to.Account));
        else
            await OpenRegister(to.Account);

        if (moduleChanged)
        {
            await RefreshLeft(true);
            await ShowNetWorth();
        }
        else if (!quiet)
        {
            await RefreshLeft(false);
        }
    }

    Task OpenRegister(string account) =>
        Go(new Location("data", "register", account));

    async Task OpenInvest()
    {
        await Go(new Location("data", "investments", null));
        await RefreshLeft(true);
        await ShowNetWorth();
    }

    async Task OpenInvestTab(string account, string tab)
    {
        // Set before navigating so the tab choice is in place when the register opens.
        AccountInvest.OpenTab = (account, tab);
        await Go(new Location("data", "register", account));
    }

    async Task OpenRecords(string? tag)
    {
        await Go(new Location("data", "records", tag));
    }

    void LedgerClicked(object sender, RoutedEventArgs e) => ledgerButton.Flyout.ShowAt(ledgerButton);
    async Task ReloadClicked() => await RefreshLeft(false);
}
