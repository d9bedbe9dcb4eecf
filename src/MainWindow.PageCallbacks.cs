/*
 * Navigation callbacks for the main window; several build a Location and pass it to Go, and
 * OpenInvest then refreshes the left pane and net worth.
 */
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
        // The account and tab pair is stored before navigating, so it is already in place when Go
        // opens that account's register.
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
