/*
 * Builds one dialog that both adds and edits an account, and reports whether anything was saved or
 * removed. Add and Show both lead to Edit, which asks the engine for rates and the saved picture,
 * builds the form, and saves through save_account inside the primary-button handler, so a failed
 * save keeps the dialog open with its error. The delete button only closes the dialog; Edit then
 * asks for confirmation and calls delete_account afterwards. The local icon value is shared by the
 * picture picker, the clear link and the save handler.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Zalvavio;

/// <summary>
/// 账户：新增、修改、删除；信用卡连同额度、账单日和还款日。
/// </summary>
internal static class AccountDialog
{
    /// <summary>The account kinds the engine knows, with their titles.</summary>
    static readonly Option[] Kinds =
    [
        new("现金", "cash"), new("储蓄卡", "debitCard"), new("信用卡", "creditCard"), new("定期存款", "deposit"),
        new("储值卡", "stored"), new("证券账户", "securities"), new("基金账户", "fund"), new("货币基金", "moneyFund"),
        new("应收款", "receivable"), new("应付款", "payable"), new("资产", "asset"), new("其他", "other"),
    ];

    /// <summary>True when an account was added.</summary>
    public static Task<bool> Add(Engine engine, XamlRoot root) => Edit(engine, root, null);

    /// <summary>True when the account was changed or removed.</summary>
    public static Task<bool> Show(Engine engine, XamlRoot root, JsonNode account) => Edit(engine, root, account);

    static async Task<bool> Edit(Engine engine, XamlRoot root, JsonNode? existing)
    {
        // A null id marks a new account. It decides whether the picture is fetched, whether the
        // save carries an id, and whether removal can happen at all.
        var id = existing is null ? null : Ui.Str(existing["id"]);
        // The currencies on offer are the base currency and those with a rate; an account's own
        // currency stays on offer even without one.
        var rates = await engine.Call("list_rates");
        // The base currency comes first. When the engine gives none, or gives an empty one,
        // Ui.BaseCurrency is used instead.
        var currencies = new List<string> { Ui.Str(rates?["base_currency"]) is { Length: > 0 } b ? b : Ui.BaseCurrency };
        currencies.AddRange((rates?["rates"]?.AsArray() ?? []).Select(r => Ui.Str(r!["currency"])));
        // A new account starts in the first currency, the base one. An existing account keeps its
        // own currency, which is appended to the list when no rate lists it.
        var own = existing is null ? currencies[0] : Ui.Str(existing["currency"]);
        if (!currencies.Contains(own)) currencies.Add(own);

        var name = new TextBox { Width = 300, PlaceholderText = "如：招行储蓄卡、钱包", Text = Ui.Str(existing?["name"]) };
        var kind = new ComboBox { Width = 300, ItemsSource = Kinds };
        kind.SelectedItem = Kinds.FirstOrDefault(k => k.Value == Ui.Str(existing?["kind"])) ?? Kinds[0];
        // Distinct drops any currency that is listed twice before the combo box shows the list.
        var currency = new ComboBox { Width = 300, ItemsSource = currencies.Distinct().ToList(), SelectedItem = own };
        var credit = existing?["credit"];
        var limit = Ui.Number(credit?["limit"] is { } l ? (double)Ui.Num(l) : null, 2, 300);
        limit.PlaceholderText = "可不填";
        NumberBox Day(string key)
        {
            // A missing day gives an empty box. The box accepts only 1 to 31, the days a month can
            // have.
            var box = Ui.Number(credit?[key] is { } d ? (double)Ui.Num(d) : null, 0, 120);
            box.Minimum = 1; box.Maximum = 31;
            return box;
        }
        var statementDay = Day("statement_day");
        var dueDay = Day("due_day");
        var hidden = new CheckBox { Content = "隐藏（不再出现在选择列表里）", IsChecked = existing?["hidden"]?.GetValue<bool>() ?? false };
        var archived = new CheckBox { Content = "归档（不再使用，列在账户中心最后）", IsChecked = existing?["archived"]?.GetValue<bool>() ?? false };
        var message = Ui.Text("", 13, foreground: Ui.Solid(Ui.Red));
        message.TextWrapping = TextWrapping.Wrap;

        // The picture: null leaves it as it is, "" removes it, otherwise the Base64 PNG to keep.
        string? icon = null;
        var image = new Image { Width = 40, Height = 40 };
        // Only an existing account can have a saved picture. An engine error here leaves the
        // preview empty and still opens the dialog.
        if (id is not null)
        {
            try
            {
                if ((await engine.Request("account_icons"))?["icons"]?[id] is { } saved)
                    image.Source = await AccountIcons.Picture(Ui.Str(saved));
            }
            catch (EngineException) { }
        }
        var choose = new Button { Content = "选择图片…" };
        choose.Click += async (_, _) =>
        {
            var pick = new FileOpenPicker();
            InitializeWithWindow.Initialize(pick, Ui.WindowHandle);
            foreach (var ext in new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif" }) pick.FileTypeFilter.Add(ext);
            // Cancelling the picker leaves icon unchanged, so the save does not touch the picture.
            if (await pick.PickSingleFileAsync() is not { } file) return;
            try
            {
                // icon is set before the preview is built. If Shrink fails, the old value stays
                // and the message is shown; if only the preview fails, the shrunk picture is still
                // saved.
                icon = await AccountIcons.Shrink(file.Path);
                image.Source = await AccountIcons.Picture(icon);
            }
            catch (Exception e) { message.Text = e.Message; }
        };
        var clear = new HyperlinkButton { Content = "去掉图片" };
        // The empty string tells the save to remove the stored picture, as distinct from null,
        // which means no change.
        clear.Click += (_, _) => { icon = ""; image.Source = null; };
        var picture = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { image, choose, clear } };

        // The bill settings show for a credit card only.
        void Card()
        {
            var visible = ((Option)kind.SelectedItem).Value == "creditCard" ? Visibility.Visible : Visibility.Collapsed;
            limit.Visibility = statementDay.Visibility = dueDay.Visibility = visible;
        }
        kind.SelectionChanged += (_, _) => Card();
        // Called once here so the fields match the kind the dialog opens with, before any
        // selection change.
        Card();

        var form = Ui.Form(out var add);
        add("名称 *", name);
        add("类型", kind);
        add("币种", currency);
        add("信用额度", limit);
        add("账单日", statementDay);
        add("还款日", dueDay);
        add("图片", picture);
        // New accounts get no hidden or archived boxes. The unchecked boxes then send false for
        // both.
        if (existing is not null)
        {
            add("", hidden);
            add("", archived);
        }
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(form);
        body.Children.Add(message);

        var dialog = new Dialog
        {
            XamlRoot = root,
            Title = existing is null ? "新增账户" : "修改账户",
            Content = Ui.DialogScroll(body, root),
            PrimaryButtonText = "保存",
            SecondaryButtonText = existing is null ? "" : "删除账户",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
        };
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            // The deferral keeps the dialog open while the save is awaited; Cancel keeps it open
            // with the error shown.
            var deferral = e.GetDeferral();
            try
            {
                // Cancel keeps the dialog open. With a whitespace-only name nothing is sent to the
                // engine.
                if (name.Text.Trim().Length == 0) { message.Text = "请输入账户名称。"; e.Cancel = true; return; }
                var code = ((Option)kind.SelectedItem).Value;
                var args = new JsonObject
                {
                    ["name"] = name.Text.Trim(),
                    ["kind"] = code,
                    ["currency"] = (string)currency.SelectedItem,
                    ["hidden"] = hidden.IsChecked == true,
                    ["archived"] = archived.IsChecked == true,
                };
                if (id is not null) args["id"] = id;
                var (statement, due) = (Ui.Value(statementDay), Ui.Value(dueDay));
                // Both days or neither. For example, a statement day of 5 with the due day left
                // empty is refused.
                if (code == "creditCard" && (statement is null) != (due is null))
                { message.Text = "账单日和还款日要一起填。"; e.Cancel = true; return; }
                // Other kinds, and a card with both days empty, send no credit object at all.
                if (code == "creditCard" && statement is { } s && due is { } d)
                {
                    // The card's other bill settings (minimum repayment, repay account) go back
                    // as they were.
                    var bill = credit?.DeepClone() as JsonObject ?? new JsonObject();
                    // An empty limit is saved as 0.
                    bill["limit"] = Ui.Value(limit) ?? 0;
                    bill["statement_day"] = (int)s;
                    bill["due_day"] = (int)d;
                    args["credit"] = bill;
                }
                // With icon still null the key is left out, so the stored picture stays as it was.
                if (icon is not null) args["icon"] = icon;
                await engine.Call("save_account", args);
            }
            catch (Exception ex) { message.Text = ex.Message; e.Cancel = true; }
            finally { deferral.Complete(); }
        };
        var result = await dialog.ShowAsync();
        // Primary is returned only when the handler did not cancel, which means save_account
        // succeeded.
        if (result == ContentDialogResult.Primary) return true;
        // The removal is confirmed once this dialog has closed, so only one dialog is open at a
        // time.
        if (result != ContentDialogResult.Secondary || id is null) return false;
        var title = Ui.Str(existing!["name"]);
        if (!await MasterData.Confirm(root, "删除账户", $"删除账户「{title}」和它的流水？只是不再用的账户，可以改为归档，流水会留着。"))
            return false;
        try
        {
            await engine.Call("delete_account", new JsonObject { ["id"] = id });
            return true;
        }
        catch (EngineException e)
        {
            // The failure is shown in its own dialog, and the caller is told nothing changed.
            await MasterData.Fail(root, e);
            return false;
        }
    }

    /// <summary>
    /// Holds an account kind's title and its engine code. Equality compares both fields, which
    /// FirstOrDefault relies on when matching the stored kind.
    /// </summary>
    private record Option(string Title, string Value)
    {
        /// <summary>The combo boxes display Option through ToString.</summary>
        public override string ToString() => Title;
    }
}
