/*
 * Builds what the main window shows: Run opens one navigation target, and AddAccount adds one
 * account row to the left pane. Run refreshes the left pane and status, then routes on module and
 * page to a page builder, falling back to the overview, or to a locked placeholder when a licence
 * feature is off. Every write Run makes to the page is guarded by comparing count with
 * owner.showCount, so only the newest load shows its result, spinner or error. AddAccount records
 * each account's fields into signature as it builds the row, and swaps the row's glyph for a
 * picture when one is known.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Text;
using System.Text.Json.Nodes;
using WinRT.Interop;
namespace Zalvavio;
public sealed partial class MainWindow {
    // 打开一个页面：先刷新左侧，再按模块 / 页面构建内容；超过 300 毫秒还没好就先放一个进度环。
    private sealed partial class PageLoad {
        /// <summary>
        /// The caller must assign owner and to before Run, since both start as null!; moduleChanged
        /// is handed to RefreshLeft, and quiet turns off both the entrance transition and the
        /// delayed progress ring.
        /// </summary>
        public MainWindow owner = null!;
        public Location to = null!;
        public bool moduleChanged;
        public bool quiet;
        /// <summary>
        /// count is this load's ticket: each write to the page checks it against owner.showCount,
        /// so a load overtaken by a newer navigation leaves the page alone.
        /// </summary>
        public int count;

        // What the pages call back into: each goes to the window's own handler for that job.
        Task OpenInvestment(string account, string tab) => owner.OpenInvestTab(account, tab);
        Task OpenTag(string tag) => owner.OpenRecords(tag);
        Task ImportDone(string account) => owner.OpenRegister(account);
        Task BrokerImported() => owner.OpenInvest();
        /// <summary>
        /// Passes null for both sender and event arguments, since no click event exists here.
        /// </summary>
        void SwitchLedger() => owner.LedgerClicked(null!, null!);
        Task AccountsChanged() => owner.RefreshAndNetWorth();
        Task LongbridgeSynced() => owner.RefreshAndNetWorth();
        Task PlansChanged() => owner.ReloadClicked();
        // The register's 导入流水 item opens the import page for the account shown.
        Task ImportStatement() => owner.Go(new Location("data", "import", to.Account));

        internal async Task Run() {
            // Awaited before any page is built, so the left pane and status are updated before the
            // content changes.
            await owner.RefreshLeft(moduleChanged);
            owner.SetStatus();
            // With quiet set, or Ui.Motion off, the content is replaced without the pageEntrance
            // transition.
            owner.page.ContentTransitions = quiet || !Ui.Motion ? null : pageEntrance;
            var ready = false;
            // Fire-and-forget: after 300 ms it shows a spinner only if building has not finished
            // and no newer navigation has started; the try and catch below both set the captured
            // ready flag.
            async void ShowProgress() {
                await Task.Delay(300);
                if (!ready && count == owner.showCount)
                    owner.page.Content = new ProgressRing { IsActive = true, Width = 32, Height = 32 };
            }
            if (!quiet) ShowProgress();
            // Shared by the data default and the module default, so an unknown module, or a data
            // page such as overview or an empty one, lands on the titled overview.
            async Task<UIElement> Overview() => Titled("概况", await Pages.Overview(owner.engine, owner.Reload));
            try {
                UIElement content;
                switch (to.Module) {
                    case "data":
                        switch (to.Page) {
                            case "records":
                                content = await DataPages.Records(owner.engine, owner.SetStatus, to.Account);
                                break;
                            case "register":
                                content = await DataPages.Register(owner.engine, to.Account, owner.SetStatus,
                                    owner.RecordMenu(to.Account), ImportStatement, owner.Reload);
                                break;
                            case "accounts":
                                content = Titled("账户中心", await Pages.Accounts(owner.engine, AccountsChanged));
                                break;
                            case "calendar":
                                content = await FinanceCalendar.Page(owner.engine, owner.SetStatus);
                                break;
                            case "import":
                                content = await StatementImport.Page(owner.engine, WindowNative.GetWindowHandle(owner),
                                    to.Account, owner.SetStatus, ImportDone);
                                break;
                            case "ledger":
                            // ledger, people and rates all show the same ledger page.
                            case "people":
                            case "rates":
                                content = Titled("账本", await MasterData.Ledger(owner.engine, SwitchLedger));
                                break;
                            case "limits":
                                content = await Limits.Page(owner.engine, owner.SetStatus);
                                break;
                            case "longbridge":
                                // When the feature is not licensed, a locked placeholder appears
                                // under the same title and the real builder is never called.
                                content = !License.Allows("longbridgeSync")
                                    ? Titled("长桥证券同步", License.Locked(owner.root.XamlRoot, "longbridgeSync"))
                                    : Titled("长桥证券同步", await Longbridge.Page(owner.engine, owner.SetStatus, LongbridgeSynced));
                                break;
                            case "categories":
                                content = await MasterData.Categories(owner.engine);
                                break;
                            case "brokerimport":
                                content = !License.Allows("brokerStatementImport")
                                    ? Titled("导入股票交割单", License.Locked(owner.root.XamlRoot, "brokerStatementImport"))
                                    : await BrokerImport.Page(owner.engine, WindowNative.GetWindowHandle(owner), owner.SetStatus, BrokerImported);
                                break;
                            case "investments":
                                content = Titled("投资一览", await Investments.Page(owner.engine, owner.Reload, owner.RefreshQuotes,
                                    owner.root.XamlRoot, OpenInvestment));
                                break;
                            case "loans":
                                // loans and insurance share one tabbed frame and differ only in
                                // the tab key passed.
                                content = owner.Tabbed("借贷与保险", "loans", await Loans.Page(owner.engine, owner.Reload));
                                break;
                            case "insurance":
                                content = owner.Tabbed("借贷与保险", "insurance", await Insurance.Page(owner.engine, owner.Reload));
                                break;
                            case "tags":
                                content = await DataPages.Tags(owner.engine, owner.SetStatus, OpenTag);
                                break;
                            case "plans":
                                content = await Plans.Page(owner.engine, owner.SetStatus, PlansChanged);
                                break;
                            default:
                                content = await Overview();
                                break;
                        }
                        break;
                    case "reports":
                        switch (to.Page) {
                            case "calculators":
                                content = !License.Allows("financialCalculators")
                                    ? Titled("金融计算器", License.Locked(owner.root.XamlRoot, "financialCalculators"))
                                    : Titled("金融计算器", Calculators.Page(owner.engine));
                                break;
                            case "investment":
                                // When licensed, this goes through the generic ReportPages.Show
                                // with the page name investment, just as the default branch would.
                                content = License.Allows("advancedReports")
                                    ? await ReportPages.Show(owner.engine, to.Page, owner.SetStatus)
                                    : Titled("投资收益一览表", License.Locked(owner.root.XamlRoot, "advancedReports"));
                                break;
                            case "income":
                                content = Titled("收支报表", await Reports.Page(owner.engine));
                                break;
                            default:
                                // Any other report page name, empty included, is handed to
                                // ReportPages.Show as it stands.
                                content = await ReportPages.Show(owner.engine, to.Page, owner.SetStatus);
                                break;
                        }
                        break;
                    case "analysis":
                        switch (to.Page) {
                            case "diagnosis":
                                content = License.Allows("advancedReports")
                                    ? await Analysis.Diagnosis(owner.engine, owner.SetStatus)
                                    : Titled("财务诊断", License.Locked(owner.root.XamlRoot, "advancedReports"));
                                break;
                            case "planning":
                                content = await Analysis.Planning(owner.engine, owner.SetStatus);
                                break;
                            case "savings":
                                content = Titled("存钱计划", await Savings.Page(owner.engine, owner.SetStatus));
                                break;
                            default:
                                // Any other analysis page, including an empty one, shows the
                                // budget page.
                                content = Titled("财务预算", await Budgets.Page(owner.engine));
                                break;
                        }
                        break;
                    default:
                        content = await Overview();
                        break;
                }
                // Set before the staleness check, so a pending spinner cannot overwrite anything
                // once building has ended, even when this result is discarded.
                ready = true;
                // showCount has moved on, so a newer navigation owns the page and this content is
                // dropped.
                if (count != owner.showCount) return;
                owner.page.Content = content;
                // The pattern binds tighter than &&, so this means data module and one of these
                // pages: data/loans refreshes net worth, data/records does not, and an empty data
                // page shows the overview without refreshing it.
                if (to.Module == "data" && to.Page is "overview" or "accounts" or "investments" or "loans" or "insurance")
                    await owner.ShowNetWorth();
            }
            catch (Exception error) {
                // Stops the delayed spinner from replacing the error text.
                ready = true;
                // A missing or dead engine is treated as a lost engine rather than a page error:
                // nothing is shown, and EngineLost runs only when an engine object still exists.
                var engine = owner.engine;
                if (engine is null || engine.Dead) {
                    if (owner.engine is not null) owner.EngineLost();
                    return;
                }
                // The error text goes up only if this load is still the current one.
                if (count == owner.showCount)
                    owner.page.Content = Ui.Text("出错了：" + error.Message, 14, false, Ui.Solid(Ui.Red));
            }
        }
    }

    // 左侧账户列表：逐个账户加一行，同时记下签名，用来判断列表是否需要重建。
    private sealed partial class LeftAccounts {
        /// <summary>
        /// All fields are assigned by the caller; invest maps an account id to an investment entry
        /// whose group InvestmentGroup reads.
        /// </summary>
        public Dictionary<string, JsonNode> invest;
        public StringBuilder signature;
        public MainWindow owner;
        /// <summary>
        /// Maps an account id to an image that replaces the glyph on that account's row.
        /// </summary>
        public Dictionary<string, ImageSource> pictures;
        public StackPanel list;
        public Dictionary<string, string> groupOf;

        internal bool IsInvestment(JsonNode account) => invest.ContainsKey(Ui.Str(account["id"]));

        /// <summary>
        /// The dictionary indexer throws for an id not in invest, so check IsInvestment first.
        /// </summary>
        internal string InvestmentGroup(JsonNode account) => Ui.Str(invest[Ui.Str(account["id"])]["group"]);

        /// <summary>
        /// Each call appends one signature line and one button to list, so calling it twice for an
        /// account duplicates both.
        /// </summary>
        internal void AddAccount(JsonNode account, string groupKey, int indent) {
            var total = Ui.Num(account["total_value"]);
            // One line per account, id|name|total|currency|group, so a change to any of these
            // fields or to the account's group changes the signature.
            signature.Append(Ui.Str(account["id"])).Append('|').Append(Ui.Str(account["name"])).Append('|').Append(total).Append('|')
                .Append(Ui.Str(account["currency"])).Append('|').Append(groupKey).Append('\n');
            // Clicking the row opens that account's register, and the amount is formatted in the
            // account's currency.
            var button = owner.LeftItem(Ui.Str(account["name"]), new Location("data", "register", Ui.Str(account["id"])),
                Ui.Money(total, Ui.Str(account["currency"])), indent, KindGlyph(Ui.Str(account["kind"])), null);
            // In the full layout the last child of the button's grid is taken as the amount text
            // and turned red for a negative balance; the cast requires the content to be a Grid.
            if (!owner.leftCompact && total < 0) {
                var children = ((Grid)button.Content).Children;
                if (children[children.Count - 1] is TextBlock amount) amount.Foreground = Ui.Solid(Ui.Red);
            }
            // When the account has a picture, the first FontIcon in the row is swapped for an 18
            // by 18 rounded image frame that copies the icon's margin, horizontal alignment and
            // grid column, keeping the layout unchanged.
            if (pictures.TryGetValue(Ui.Str(account["id"]), out var picture) && button.Content is Panel panel) {
                for (var i = 0; i < panel.Children.Count; i++) {
                    if (panel.Children[i] is FontIcon icon) {
                        var frame = new Border {
                            Width = 18,
                            Height = 18,
                            CornerRadius = new CornerRadius(4),
                            Margin = icon.Margin,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = icon.HorizontalAlignment,
                            Child = new Image { Source = picture, Stretch = Stretch.UniformToFill },
                        };
                        Grid.SetColumn(frame, Grid.GetColumn(icon));
                        panel.Children[i] = frame;
                        // Only the first icon is replaced.
                        break;
                    }
                }
            }
            list.Children.Add(button);
        }
    }
}
