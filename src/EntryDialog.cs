/*
 * Builds and runs a modal dialog for entering or editing one ledger entry: an income or expense, a
 * transfer (also offered as deposit, withdrawal and card repayment presets), or an expense or
 * income split over several categories. It returns whether anything was saved or deleted. Show
 * loads accounts, categories, split parts, payees and expense extras from the engine and builds
 * the form. Its local functions share state through captured variables such as chosen, splitting,
 * rows and attachmentError. The dialog buttons call Save, which validates the form, chooses
 * save_split, add_transaction or update_transaction, and then stores attachments and extras. A
 * delete is only flagged inside the dialog and is confirmed through ConfirmDelete after it closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Zalvavio;

/// <summary>编辑一笔记账：收支、转账、信用卡还款、存取款。</summary>
static class EntryDialog
{
	/// <summary>
	/// Each tuple pairs a mode string that Show recognises with a menu title and an optional
	/// shortcut label. "daily" and "salary" open the income/expense form; the other four open the
	/// transfer form.
	/// </summary>
	public static readonly (string Mode, string Title, string? Shortcut)[] Menu =
	[
		("daily", "日常收支", "F1"),
		("salary", "工资收入", null),
		("deposit", "存款", null),
		("withdraw", "取款", null),
		("transfer", "转账", "F2"),
		("repay", "信用卡还款", null),
	];

	/// <summary>返回值表示这一页有没有成功保存过至少一笔：点「×」放弃也可能已经保存了几笔。</summary>
	public static async Task<EntryResult> Show(Engine engine, XamlRoot xamlRoot, JsonNode? existing = null, string mode = "daily", string? account = null, decimal? presetAmount = null, string? payFrom = null, bool copy = false)
	{
		// source keeps the entry used for prefilling even when copying. existing becomes null for
		// a copy, so the dialog saves a new entry and offers "save and continue" instead of
		// delete.
		var source = existing;
		if (copy) existing = null;                       // 只是预填，不是编辑同一笔
		// Hidden accounts are dropped. Each Option keeps the name for display, the id as Value and
		// the kind for the preset lookups below; a missing response gives an empty list.
		var accounts = (await engine.Call("list_accounts"))?["accounts"]?.AsArray()
			.Where(a => a?["hidden"]?.GetValue<bool>() != true)
			.Select(a => new Option(Ui.Str(a!["name"]), Ui.Str(a["id"]), Ui.Str(a["kind"])))
			.ToList() ?? [];
		var categories = (await engine.Call("list_categories"))?["categories"]?.AsArray()
			.Where(c => c?["hidden"]?.GetValue<bool>() != true)
			.Select(c =>
			{
				// Paths are normalized to slash form. A slash after position 0 marks a child whose
				// Parent is the text before the first slash, so "Food/Snacks" gets Parent "Food",
				// while top-level items get a null Parent.
				var path = Normalize(Ui.Str(c!["path"]));
				var slash = path.IndexOf('/');
				return new CategoryItem(Ui.Str(c["kind"]), path, Ui.Str(c["name"]), slash > 0 ? path[..slash] : null, Ui.Str(c["id"]));
			})
			.ToList() ?? [];
		// The loaded entry's kind overrides the requested mode: a transfer always opens the
		// transfer form and income or expense the daily form. Any other kind keeps the caller's
		// mode but is shown read-only.
		var originalKind = source == null ? null : Ui.Str(source["kind"]);
		if (originalKind == "transfer") mode = "transfer";
		else if (originalKind is "expense" or "income") mode = "daily";

		// 只有收支和转账能在这里修改，其余的流水只能删除。
		bool editable = originalKind is null or "expense" or "income" or "transfer";

		// 转账、存取款、还款是同一种数据，只是菜单上换了个名字。
		bool transfer = mode is "transfer" or "deposit" or "withdraw" or "repay";

		// For an entry that belongs to a split, the sibling parts are fetched by the entry's own
		// id so the split can be shown whole. savedParts stays empty otherwise.
		var savedParts = new List<JsonNode?>();
		if (source?["split_id"] is { } sid && Ui.Str(sid).Length > 0)
		{
			var whole = await engine.Call("get_split", new JsonObject { ["id"] = Ui.Str(source["id"]) });
			savedParts = whole?["items"]?.AsArray().Select(x => x).ToList() ?? [];
		}

		var amount = new TextBox { PlaceholderText = "0.00", Width = 320, TextAlignment = TextAlignment.Right };
		var from = new ComboBox { ItemsSource = accounts, Width = 320 };
		var to = new ComboBox { ItemsSource = accounts, Width = 320 };
		var tags = new TextBox { PlaceholderText = "多个标签用空格分开，如 旅行 装修", Width = 320 };
		var date = new CalendarDatePicker
		{
			Date = DateTimeOffset.Now,
			DateFormat = "{year.full}-{month.integer(2)}-{day.integer(2)}",
			Width = 320,
		};
		var note = new TextBox { PlaceholderText = "可选", Width = 320, Height = 64, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
		var payee = new AutoSuggestBox
		{
			PlaceholderText = "可选，如 盒马、滴滴",
			Width = 320,
			Text = Ui.Str(source?["payee"]),
		};
		// Payee names feed the suggestion list. If the request fails the list stays empty, and the
		// box still takes free text.
		var payees = new List<string>();
		try
		{
			var names = await engine.Request("payees", new JsonObject { ["limit"] = 200 });
			payees = names?["names"]?.AsArray().Select(x => Ui.Str(x)).ToList() ?? [];
		}
		catch (EngineException) { }
		var noteChips = new VariableSizedWrapGrid { MaxWidth = 320, Orientation = Orientation.Horizontal, ItemHeight = 28 };
		var amortize = new CheckBox { Content = "按月分摊（待摊）" };
		// The spread is bounded to 2–120 months and only matters while the amortize box is
		// checked; Save sends 0 otherwise.
		var months = new NumberBox
		{
			Minimum = 2, Maximum = 120, Value = 12,
			SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
			Width = 110,
		};
		var reimbursable = new CheckBox { Content = "可报销", MinWidth = 0 };
		var discount = new TextBox { PlaceholderText = "优惠金额", Width = 110, TextAlignment = TextAlignment.Right };
		ToolTipService.SetToolTip(reimbursable, "这笔钱以后会有人还给我（公司报销、帮别人垫付）。到账时在流水上右键「报销到账」。");
		ToolTipService.SetToolTip(discount, "这笔省了多少（红包、满减），只做统计，不影响金额。");
		// These keep the loaded extras so SaveExtras can skip the request when nothing changed.
		bool wasReimbursable = false;
		decimal wasDiscount = 0;
		// Extras are loaded only when editing an expense. A copy has existing set to null, so a
		// copied expense starts with the extras cleared.
		if (existing != null && originalKind == "expense")
		{
			try
			{
				var extras = await engine.Request("entry_extras", new JsonObject { ["ids"] = new JsonArray(Ui.Str(existing["id"])) });
				var s = extras?["items"]?.AsArray().FirstOrDefault();
				wasReimbursable = s?["reimbursable"]?.GetValue<bool>() == true;
				wasDiscount = Ui.Num(s?["discount"]);
				reimbursable.IsChecked = wasReimbursable;
				// "0.##" drops trailing zeros, so a discount of 12.50 shows as "12.5".
				if (wasDiscount > 0) discount.Text = wasDiscount.ToString("0.##", CultureInfo.InvariantCulture);
			}
			catch (EngineException) { }
		}
		var message = Ui.Text("", 13);
		message.TextWrapping = TextWrapping.Wrap;
		// For a split, attachments come from the first part, which is also where Save stores them.
		// A copy starts with none.
		var attachments = copy ? null : (savedParts.Count > 0 ? savedParts[0] : existing)?["attachments"] as JsonArray;
		var files = new AttachmentsEditor(engine, attachments?.Select(f => f) ?? [], Fail);
		// FindKind takes the first account, in account-list order, whose kind is any of the given
		// ones. So ("debitCard", "deposit") does not prefer debit cards over deposit accounts.
		switch (mode)
		{
			case "deposit":
				from.SelectedItem = FindKind("cash");
				to.SelectedItem = FindKind("debitCard", "deposit");
				break;
			case "withdraw":
				from.SelectedItem = FindKind("debitCard");
				to.SelectedItem = FindKind("cash");
				break;
			case "repay":
				from.SelectedItem = FindKind("debitCard", "stored");
				to.SelectedItem = FindKind("creditCard");
				break;
		}
		// A caller-chosen account goes on the receiving side for a repayment when it is a credit
		// card, or for a deposit when it is not cash. Otherwise it becomes the paying account.
		if (account != null && Find(account) is { } chosenAccount)
		{
			if (mode == "repay" && chosenAccount.Kind == "creditCard") to.SelectedItem = chosenAccount;
			else if (mode == "deposit" && chosenAccount.Kind != "cash") to.SelectedItem = chosenAccount;
			else from.SelectedItem = chosenAccount;
		}
		if (payFrom != null && Find(payFrom) is { } pf) from.SelectedItem = pf;
		if (presetAmount is { } preset) amount.Text = preset.ToString("0.00", CultureInfo.InvariantCulture);
		// The first account is only a fallback when neither a preset nor a caller choice selected
		// one.
		from.SelectedItem ??= accounts.FirstOrDefault();

		// dialog stays null until the dialog is constructed further down, so local functions check
		// it before updating the title.
		ContentDialog? dialog = null;
		CategoryItem? chosen = null;
		// refills is a generation counter that lets only the newest note-suggestion request fill
		// the chips.
		var refills = 0;
		bool splitting = false;
		// Each split row keeps its dropdown, a getter for its category (held in a closure variable
		// inside AddRow), its amount box and its row grid.
		var rows = new List<(DropDownButton button, Func<CategoryItem?> read, TextBox amount, Grid view)>();

		// A lock function that returns null lets the single-category picker switch freely between
		// the expense and income tabs.
		var categoryButton = DropDown(Choose, () => null);

		var splitList = new StackPanel { Spacing = 6 };
		var splitTotal = Ui.Secondary("", 13);
		var addRow = new HyperlinkButton { Content = "＋ 添加一行" };
		addRow.Click += (_, _) => AddRow();
		var unsplit = new HyperlinkButton { Content = "取消分拆" };
		var rowActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { addRow, unsplit, splitTotal } };
		splitTotal.VerticalAlignment = VerticalAlignment.Center;
		var splitPanel = new StackPanel { Spacing = 6 };
		splitPanel.Children.Add(splitList);
		splitPanel.Children.Add(rowActions);
		splitPanel.Children.Add(Ui.Secondary("每个项目各记一条流水，账户按合计扣一次款。", 12));
		var splitToggle = new HyperlinkButton { Content = "分拆…", Padding = new Thickness(4, 0, 4, 0) };
		ToolTipService.SetToolTip(splitToggle, "把这笔分到多个收支项目，比如超市小票里的食品和日用品");

		// Prefilling from the entry runs after the presets, so an edited transfer shows its stored
		// accounts rather than the deposit or withdraw defaults.
		if (source != null & editable)
		{
			amount.Text = Ui.Num(source!["amount"]).ToString("0.##", CultureInfo.InvariantCulture);
			// Accounts are matched by id first and then by name.
			from.SelectedItem = Find(Ui.Str(source["account_id"])) ?? Find(Ui.Str(source["account"]));
			if (transfer) to.SelectedItem = Find(Ui.Str(source["to_account_id"])) ?? Find(Ui.Str(source["to_account"]));
			// A copy keeps today's date. An unparsable stored date also leaves today's date.
			if (!copy && DateTime.TryParseExact(Ui.Str(source["date"]), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var when)) date.Date = when;
			note.Text = Ui.Str(source["note"]);
			tags.Text = string.Join(" ", source["tags"]?.AsArray().Select(x => Ui.Str(x)) ?? []);
			if (source["amortize_months"] is { } spread && Ui.Num(spread) >= 2)
			{
				amortize.IsChecked = true;
				months.Value = (double)Ui.Num(spread);
			}
			// The category must match both the normalized path and the original kind, so an income
			// and an expense category with the same path are not confused.
			if (!transfer && source["category"] is not null && categories.FirstOrDefault(c => c.Path == Normalize(Ui.Str(source["category"])) && c.Kind == originalKind) is { } selected)
			{
				Choose(selected);
				DressDropDown(categoryButton, selected);
			}
			// With two or more parts the dialog opens in split mode. The amount shows the sum,
			// each part becomes a row, and the single category picked above stays set for
			// unsplitting. For example, parts 30 and 12.5 give an amount of "42.5".
			if (savedParts.Count > 1)
			{
				splitting = true;
				amount.Text = savedParts.Sum(p => Ui.Num(p!["amount"])).ToString("0.##", CultureInfo.InvariantCulture);
				foreach (var p in savedParts)
				{
					var match = categories.FirstOrDefault(c => c.Path == Normalize(Ui.Str(p!["category"])) && c.Kind == originalKind);
					AddRow(match, Ui.Num(p!["amount"]).ToString("0.##", CultureInfo.InvariantCulture));
				}
			}
		}
		else if (mode == "salary")
		{
			// 介绍页预选的「记一笔工资」：找项目里含「工资」的收入，没有就找「工薪」。
			var category = categories.FirstOrDefault(c => c.Kind == "income" && c.Path.Contains("工资")) ?? categories.FirstOrDefault(c => c.Kind == "income" && c.Path.Contains("工薪"));
			// With no category containing either word, the picker keeps its prompt text.
			if (category is not null)
			{
				Choose(category);
				DressDropDown(categoryButton, category);
			}
		}

		// The form has two columns, 70 px labels and auto-sized fields. Each Heading call appends
		// one row.
		var form = new Grid { ColumnSpacing = 16, RowSpacing = 12 };
		form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
		form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		// These groups are shown or hidden by Relayout. They are only filled in the income/expense
		// form, so in the transfer form Relayout changes nothing but the title.
		var single = new List<UIElement>();
		var split = new List<UIElement>();
		var amortizeLine = new List<UIElement>();
		// relabel does nothing by default and is replaced in the income/expense branch, where the
		// project label needs renaming.
		var relabel = (bool _) => { };

		if (!editable)
		{
			// The read-only form has no fields, and the primary button is given no text below, so
			// the entry can only be deleted or closed.
			form.Children.Add(Ui.Secondary("这笔是余额调整，目前只能在这里删除；修改请在 Mac 或 iPhone 上进行。", 13));
		}
		else if (transfer)
		{
			Heading(mode == "repay" ? "还款账户" : "转出账户", from, required: true);
			Heading(mode == "repay" ? "信用卡" : "转入账户", to, required: true);
			Heading("金额", amount, required: true);
			Heading("标签", tags);
			Heading("日期", date);
			Heading("备注", note);
			AddAttachments();
		}
		else
		{
			categoryButton.Width = 260;
			var categoryLine = Ui.Row([GridLength.Auto, GridLength.Auto], categoryButton, splitToggle);
			categoryLine.ColumnSpacing = 6;
			// Heading returns [label, field]. The label is kept so relabel can set its text, which
			// stays empty until the first Relayout.
			var projectLabel = (TextBlock)Heading("", categoryLine, required: true)[0];
			// splitPanel shares the category row's cell, and Relayout shows either it or the
			// single-category line.
			Grid.SetRow(splitPanel, Grid.GetRow(categoryLine));
			Grid.SetColumn(splitPanel, 1);
			form.Children.Add(splitPanel);
			single.Add(categoryLine);
			// The amount row belongs to the single group, so split mode hides it and the total
			// comes from the rows instead.
			single.AddRange(Heading("金额", amount, required: true));
			split.Add(splitPanel);
			relabel = on =>
			{
				projectLabel.Text = on ? "分拆 *" : "收支项目 *";
				projectLabel.VerticalAlignment = on ? VerticalAlignment.Top : VerticalAlignment.Center;
				projectLabel.Margin = new Thickness(0, on ? 6 : 0, 0, 0);
			};
			Heading("收支账户", from, required: true);
			Heading("商家", payee);
			var amortizeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { amortize, months } };
			// The amortize and extras rows are hidden in split mode; SaveExtras likewise skips
			// splits.
			amortizeLine.AddRange(Heading("", amortizeRow));
			var extrasRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { reimbursable, discount } };
			amortizeLine.AddRange(Heading("", extrasRow));
			Heading("标签", tags);
			Heading("日期", date);
			Heading("备注", note);
			Heading("", noteChips);
			AddAttachments();
		}

		// The initial visibility follows the prefilled checkbox, because the Checked handlers are
		// attached only afterwards.
		months.Visibility = amortize.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
		amortize.Checked += (_, _) => months.Visibility = Visibility.Visible;
		amortize.Unchecked += (_, _) => months.Visibility = Visibility.Collapsed;

		// Entering split mode with no rows seeds row one from the current category and amount and
		// adds an empty second row. Rows already loaded from a split are kept.
		splitToggle.Click += (_, _) =>
		{
			splitting = true;
			if (rows.Count == 0)
			{
				AddRow(chosen, amount.Text);
				AddRow();
			}
			Relayout();
		};
		// Leaving split mode makes the first row's category the single category and, if the rows
		// sum to more than zero, uses that sum as the amount. For example, rows 30 and 12.5 give
		// "42.5". All rows are then discarded.
		unsplit.Click += (_, _) =>
		{
			splitting = false;
			if (rows.Count > 0 && rows[0].read() is { } first)
			{
				Choose(first);
				DressDropDown(categoryButton, first);
			}
			if (SplitSum() > 0) amount.Text = SplitSum().ToString("0.##", CultureInfo.InvariantCulture);
			rows.Clear();
			splitList.Children.Clear();
			Relayout();
		};
		// The first layout runs before the dialog exists; the title comes from TitleOf when the
		// dialog is created.
		Relayout();

		payee.TextChanged += (_, e) =>
		{
			// Only typing filters the list, so text set from a chosen suggestion or by clearing
			// does not reopen it.
			if (e.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
			var typed = payee.Text.Trim();
			payee.ItemsSource = payees.Where(p => typed.Length == 0 || p.Contains(typed, StringComparison.OrdinalIgnoreCase)).Take(8).ToList();
		};
		payee.GotFocus += (_, _) =>
		{
			if (payee.Text.Length == 0)
			{
				payee.ItemsSource = payees.Take(8).ToList();
				payee.IsSuggestionListOpen = payees.Count > 0;
			}
		};
		payee.SuggestionChosen += async (_, e) =>
		{
			// A payee's usual expense category is looked up only while no category is chosen, so
			// it never overrides the user's choice.
			if (chosen != null || e.SelectedItem is not string picked) return;
			try
			{
				var guess = await engine.Request("payee_category", new JsonObject { ["payee"] = picked, ["kind"] = "expense" });
				var found = categories.FirstOrDefault(c => c.Path == Normalize(Ui.Str(guess?["category"])) && c.Kind == "expense");
				if (found != null)
				{
					Choose(found);
					DressDropDown(categoryButton, found);
				}
			}
			catch (EngineException) { }
		};
		// This refill runs after setup. Its counter bump makes any earlier refill started during
		// prefilling drop its result.
		_ = RefillNoteChips();

		var content = new StackPanel { Spacing = 12 };
		content.Children.Add(new ScrollViewer
		{
			Content = form,
			MaxHeight = Math.Clamp(xamlRoot.Size.Height - 240, 200, 560),
			Padding = new Thickness(0, 0, 14, 0),
		});
		content.Children.Add(message);

		bool deleted = false;
		// The primary button is hidden for read-only entries by its empty text. The secondary
		// button saves and continues for new entries and deletes existing ones.
		dialog = new Dialog
		{
			XamlRoot = xamlRoot,
			Title = TitleOf(),
			Content = content,
			PrimaryButtonText = editable ? "确定" : "",
			CloseButtonText = "取消",
			SecondaryButtonText = existing == null ? "保存并继续" : "删除",
			DefaultButton = editable ? ContentDialogButton.Primary : ContentDialogButton.Close,
		};
		// Holds a failure from attachments or extras after the entry itself was saved. It is
		// reported once the dialog has closed.
		string? attachmentError = null;
		amount.LostFocus += async (_, _) => await Evaluate(amount);
		ToolTipService.SetToolTip(amount, "可以直接写算式，比如 12.5+30*2");
		bool savedAny = false;
		// The deferral holds the dialog open while Save runs. Cancelling on failure keeps it open
		// so the message stays visible.
		dialog.PrimaryButtonClick += async (_, e) =>
		{
			var deferral = e.GetDeferral();
			try
			{
				if (!await Save())
				{
					e.Cancel = true;
					return;
				}
				savedAny = true;
			}
			finally
			{
				deferral.Complete();
			}
		};
		dialog.SecondaryButtonClick += async (_, e) =>
		{
			// For an existing entry this only flags the delete and lets the dialog close.
			// Confirmation happens after ShowAsync returns.
			if (existing != null)
			{
				deleted = true;
				return;
			}
			var deferral = e.GetDeferral();
			// Cancel is set before any await, so the dialog stays open for the next entry whether
			// or not the save succeeds.
			e.Cancel = true;
			try
			{
				if (await Save())
				{
					savedAny = true;
					// The reset clears amount, note, payee, extras, attachments and row amounts.
					// It keeps the accounts, the categories, the split rows, the tags and the date
					// for the next entry.
					amount.Text = "";
					note.Text = "";
					payee.Text = "";
					discount.Text = "";
					reimbursable.IsChecked = false;
					files.Clear();
					foreach (var row in rows) row.amount.Text = "";
					message.Foreground = Ui.Solid(Ui.Green);
					message.Text = "已保存，可以继续记下一笔。";
					amount.Focus(FocusState.Programmatic);
				}
			}
			finally
			{
				deferral.Complete();
			}
		};

		var choice = await dialog.ShowAsync();
		await files.Discard();
		if (attachmentError != null)
			await MasterData.Fail(xamlRoot, new InvalidOperationException("流水已保存，但有一项没有保存：" + attachmentError));
		// A flagged delete takes precedence and counts only if the user confirms it.
		if (deleted && existing != null)
			return await ConfirmDelete(engine, xamlRoot, [Ui.Str(existing["id"])]) ? EntryResult.Deleted : EntryResult.None;
		// The result is Saved after a successful OK or after any successful "save and continue",
		// even if the dialog was later closed with Cancel.
		return choice == ContentDialogResult.Primary | savedAny ? EntryResult.Saved : EntryResult.None;

		// Matches an account by id or display name and returns the first match in list order.
		Option? Find(string idOrName) => accounts.FirstOrDefault(o => o.Value == idOrName || o.Title == idOrName);

		Option? FindKind(params string[] kinds) => accounts.FirstOrDefault(o => kinds.Contains(o.Kind));

		void Fail(string text)
		{
			message.Foreground = Ui.Solid(Ui.Red);
			message.Text = text;
		}

		// The split's kind is that of the first row with a category, or null when no row has one.
		string? SplitKind() => rows.Select(r => r.read()).FirstOrDefault(c => c != null)?.Kind;

		// In the daily and salary modes the title follows the kind of the current category, or of
		// the first categorised split row.
		string TitleOf() => mode switch
		{
			"deposit" => "存款",
			"withdraw" => "取款",
			"repay" => "信用卡还款",
			"transfer" => existing != null ? "编辑转账" : "转账",
			_ => (splitting ? SplitKind() : chosen?.Kind) switch
			{
				"income" => mode == "salary" ? "工资收入" : "日常收入",
				"expense" => "日常支出",
				_ => mode == "salary" ? "工资收入" : "日常收支",
			},
		};

		// Builds a category picker. lockedKind is read on every fill; a non-null kind forces that
		// tab and disables switching.
		DropDownButton DropDown(Action<CategoryItem> onChoose, Func<string?> lockedKind)
		{
			var button = new DropDownButton { Content = "选择收支项目", Width = 320, HorizontalContentAlignment = HorizontalAlignment.Left };
			var tabExpense = new ToggleButton { Content = "支出", IsChecked = true, MinWidth = 72 };
			var tabIncome = new ToggleButton { Content = "收入", MinWidth = 72 };
			var filter = new TextBox { PlaceholderText = "在这里输入文字进行过滤", Width = 200 };
			var lines = new StackPanel { Spacing = 2 };
			var flyout = new Flyout();

			Button Item(CategoryItem c, bool parent)
			{
				var item = new Button
				{
					Content = c.Name,
					HorizontalAlignment = HorizontalAlignment.Stretch,
					HorizontalContentAlignment = HorizontalAlignment.Left,
					Padding = new Thickness(8, 4, 8, 4),
					Background = Ui.Solid(Colors.Transparent),
					BorderThickness = new Thickness(0),
					FontWeight = parent ? FontWeights.SemiBold : FontWeights.Normal,
				};
				ToolTipService.SetToolTip(item, c.Path.Replace("/", " › "));
				item.Click += (_, _) =>
				{
					// The button shows the path with " › " separators, and Normalize turns such
					// text back into slash form.
					button.Content = c.Path.Replace("/", " › ");
					onChoose(c);
					flyout.Hide();
				};
				return item;
			}

			// Rebuilds the list on every opening, tab click or filter keystroke. A top-level
			// category is listed if it or any of its children matches, and a matching parent lists
			// all its children. For example, filter "snack" with "Food/Snacks" shows Food with
			// only Snacks.
			void Fill()
			{
				var locked = lockedKind();
				if (locked != null)
				{
					tabExpense.IsChecked = locked == "expense";
					tabIncome.IsChecked = locked == "income";
				}
				tabExpense.IsEnabled = tabIncome.IsEnabled = lockedKind() == null;
				// Anything but the income tab counts as expense.
				var kind = tabIncome.IsChecked == true ? "income" : "expense";
				var q = filter.Text.Trim();
				bool Matches(CategoryItem c) => q.Length == 0 || c.Path.Contains(q, StringComparison.OrdinalIgnoreCase);
				lines.Children.Clear();
				foreach (var parent in categories.Where(c => c.Kind == kind && c.Parent == null))
				{
					var children = categories.Where(c => c.Kind == kind && c.Parent == parent.Name && (Matches(c) || Matches(parent))).ToList();
					if (!Matches(parent) && children.Count == 0) continue;
					var grid = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 86, ItemHeight = 32 };
					foreach (var child in children) grid.Children.Add(Item(child, false));
					var line = Ui.Row([Ui.Px(92), Ui.Star(1)], Item(parent, true), grid);
					line.ColumnSpacing = 4;
					lines.Children.Add(line);
				}
			}

			tabExpense.Click += (_, _) =>
			{
				tabExpense.IsChecked = true;
				tabIncome.IsChecked = false;
				Fill();
			};
			tabIncome.Click += (_, _) =>
			{
				tabIncome.IsChecked = true;
				tabExpense.IsChecked = false;
				Fill();
			};
			filter.TextChanged += (_, _) => Fill();
			flyout.Opening += (_, _) => Fill();
			var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { tabExpense, tabIncome, filter } };
			var panel = new StackPanel { Spacing = 8, Width = 440 };
			panel.Children.Add(tabs);
			panel.Children.Add(new ScrollViewer { Content = lines, MaxHeight = 320 });
			flyout.Content = panel;
			button.Flyout = flyout;
			return button;
		}

		async Task RefillNoteChips()
		{
			// Only the latest refill puts its chips in.
			var refill = ++refills;
			// The chips are cleared before the await, so with no category chosen the grid stays
			// empty.
			noteChips.Children.Clear();
			if (chosen == null) return;
			try
			{
				var result = await engine.Request("note_suggestions", new JsonObject { ["kind"] = chosen.Kind, ["category"] = chosen.Id, ["limit"] = 6 });
				if (refill != refills) return;
				foreach (var n in result?["notes"]?.AsArray() ?? new JsonArray())
				{
					var text = Ui.Str(n?["text"]);
					if (text.Length == 0) continue;
					var chip = new HyperlinkButton
					{
						Content = text.Length > 12 ? text[..12] + "…" : text,
						Padding = new Thickness(6, 2, 6, 2),
						Margin = new Thickness(0, 0, 4, 0),
					};
					ToolTipService.SetToolTip(chip, text);
					chip.Click += (_, _) => note.Text = text;
					noteChips.Children.Add(chip);
				}
			}
			catch (EngineException) { }
		}

		// Only the single-category state changes here; split rows keep their own categories.
		void Choose(CategoryItem c)
		{
			chosen = c;
			_ = RefillNoteChips();
			if (dialog != null) dialog.Title = TitleOf();
		}

		decimal SplitSum()
		{
			decimal value = 0;
			foreach (var row in rows)
			{
				// Rows whose amount does not parse count as zero in the total.
				if (Ui.TryAmount(row.amount.Text, out var number)) value += number;
			}
			return value;
		}

		void Total() => splitTotal.Text = "合计 " + SplitSum().ToString("#,##0.00", CultureInfo.InvariantCulture);

		// Each row keeps its category in item. The lock makes every row whose category differs
		// from row 0's use row 0's kind, so a split cannot mix income and expense rows; row 0
		// itself stays free.
		void AddRow(CategoryItem? c = null, string amountText = "")
		{
			CategoryItem? item = c;
			var button = DropDown(x =>
			{
				item = x;
				if (dialog != null) dialog.Title = TitleOf();
			}, () => rows.Count > 0 && rows[0].read() is { } first && first != item ? first.Kind : null);
			button.Width = 200;
			if (c != null) DressDropDown(button, c);
			var box = new TextBox { PlaceholderText = "金额", Width = 90, TextAlignment = TextAlignment.Right, Text = amountText };
			box.TextChanged += (_, _) => Total();
			var remove = new Button { Content = new SymbolIcon(Symbol.Remove), Padding = new Thickness(6) };
			ToolTipService.SetToolTip(remove, "删除这一行");
			var view = Ui.Row([GridLength.Auto, GridLength.Auto, GridLength.Auto], button, box, remove);
			view.ColumnSpacing = 8;
			(DropDownButton button, Func<CategoryItem?> read, TextBox amount, Grid view) entry = (button, () => item, box, view);
			remove.Click += (_, _) =>
			{
				rows.Remove(entry);
				splitList.Children.Remove(view);
				Total();
			};
			rows.Add(entry);
			splitList.Children.Add(view);
			Total();
		}

		// Appends one auto-height row. Multi-line text boxes get a top-aligned label offset by 6
		// px.
		List<UIElement> Heading(string label, FrameworkElement field, bool required = false)
		{
			int r = form.RowDefinitions.Count;
			form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			bool multiLine = field is TextBox tb && tb.AcceptsReturn;
			var text = Ui.Right(Ui.Text(label + (required ? " *" : ""), 14));
			text.VerticalAlignment = multiLine ? VerticalAlignment.Top : VerticalAlignment.Center;
			text.Margin = new Thickness(0, multiLine ? 6 : 0, 0, 0);
			field.HorizontalAlignment = HorizontalAlignment.Left;
			Grid.SetRow(text, r);
			Grid.SetRow(field, r);
			Grid.SetColumn(field, 1);
			form.Children.Add(text);
			form.Children.Add(field);
			return [text, field];
		}

		void AddAttachments()
		{
			var label = (TextBlock)Heading("附件", files.View)[0];
			label.VerticalAlignment = VerticalAlignment.Top;
			label.Margin = new Thickness(0, 6, 0, 0);
		}

		void Relayout()
		{
			foreach (var node in single) node.Visibility = splitting ? Visibility.Collapsed : Visibility.Visible;
			foreach (var node in split) node.Visibility = splitting ? Visibility.Visible : Visibility.Collapsed;
			foreach (var node in amortizeLine) node.Visibility = splitting ? Visibility.Collapsed : Visibility.Visible;
			relabel(splitting);
			if (dialog != null) dialog.Title = TitleOf();
		}

		// Tags are split on spaces with empty pieces dropped, so "trip  home" gives ["trip",
		// "home"].
		JsonArray Tags() => new JsonArray(tags.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => (JsonNode?)x).ToArray());

		// With no date picked, today is used, formatted as yyyy-MM-dd in the invariant culture.
		string DateText() => (date.Date ?? DateTimeOffset.Now).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

		// An attachment failure does not fail the save. Only the last error message is kept and
		// shown after closing.
		async Task SaveAttachments(string entry)
		{
			try
			{
				await files.Save(entry);
			}
			catch (Exception ex)
			{
				attachmentError = ex.Message;
			}
		}

		async Task SaveExtras(string id)
		{
			// Extras apply only to single expense entries with a known id; an empty id from the
			// engine reply is skipped.
			if (transfer | splitting || chosen?.Kind != "expense" || id.Length == 0) return;
			decimal value = 0;
			// A blank discount means 0. Unparsable text keeps the previous discount, so "abc" with
			// a stored 5 stays 5.
			if (discount.Text.Trim().Length > 0 && !Ui.TryAmount(discount.Text, out value)) value = wasDiscount;
			bool isReimbursable = reimbursable.IsChecked == true;
			// Unchanged extras send nothing; a new entry left unticked with no discount also sends
			// nothing.
			if (isReimbursable == wasReimbursable && value == wasDiscount) return;
			try
			{
				await engine.Request("set_entry_extras", new JsonObject { ["id"] = id, ["reimbursable"] = isReimbursable, ["discount"] = value });
			}
			catch (EngineException ex)
			{
				attachmentError = ex.Message;
			}
		}

		async Task Evaluate(TextBox box)
		{
			var text = box.Text.Trim();
			// Only text of three or more characters with an operator after any leading minus is
			// sent. "-12" is skipped; "12.5+30*2" is sent, and the box changes only if the reply
			// marks it as a formula.
			if (text.Length < 3 || text.TrimStart('-').IndexOfAny(['+', '-', '*', '/', '×', '÷', '(']) < 0) return;
			try
			{
				var result = await engine.Request("evaluate", new JsonObject { ["text"] = text });
				if (result?["formula"]?.GetValue<bool>() == true && result["value"] is { } value)
					box.Text = Ui.Num(value).ToString("0.##", CultureInfo.InvariantCulture);
			}
			catch (EngineException) { }
		}

		async Task<bool> Save()
		{
			message.Foreground = Ui.Solid(Ui.Red);
			// Formulas are evaluated first so the checks below see plain numbers. Any engine
			// exception ends the save with its message shown.
			await Evaluate(amount);
			foreach (var row in rows) await Evaluate(row.amount);
			if (from.SelectedItem is not Option payer)
			{
				message.Text = transfer ? "请选择转出账户。" : "请选择收支账户。";
				return false;
			}
			try
			{
				// Each split row needs a category and an amount above zero. The parts go out with
				// the first row's kind, and with the entry's id when editing.
				if (splitting)
				{
					var parts = new JsonArray();
					foreach (var row in rows)
					{
						if (row.read() is not { } item)
						{
							message.Text = "每一行都要选收支项目。";
							return false;
						}
						if (!Ui.TryAmount(row.amount.Text, out var part) || part <= 0)
						{
							message.Text = "每一行的金额都要大于 0。";
							return false;
						}
						parts.Add(new JsonObject { ["category"] = item.Path, ["amount"] = part });
					}
					if (parts.Count == 0)
					{
						message.Text = "至少要有一行。";
						return false;
					}
					var request = new JsonObject
					{
						["kind"] = SplitKind(),
						["account"] = payer.Value,
						["date"] = DateText(),
						["note"] = note.Text.Trim(),
						["tags"] = Tags(),
						["parts"] = parts,
					};
					if (existing != null) request["id"] = Ui.Str(existing["id"]);
					var saved = await engine.Call("save_split", request);
					// Attachments go on the first saved part, matching where they are loaded from.
					await SaveAttachments(Ui.Str(saved?["items"]?[0]?["id"]));
					return true;
				}
				if (!transfer && chosen == null)
				{
					message.Text = "请选择收支项目。";
					return false;
				}
				if (!Ui.TryAmount(amount.Text, out var value) || value <= 0)
				{
					message.Text = "请输入大于 0 的金额。";
					return false;
				}
				var entry = new JsonObject
				{
					["kind"] = transfer ? "transfer" : chosen!.Kind,
					["account"] = payer.Value,
					["amount"] = value,
					["date"] = DateText(),
					["note"] = note.Text.Trim(),
					["tags"] = Tags(),
				};
				if (transfer)
				{
					if (to.SelectedItem is not Option target)
					{
						message.Text = mode == "repay" ? "请选择信用卡。" : "请选择转入账户。";
						return false;
					}
					// Accounts are compared by id, so the same account on both sides is rejected.
					if (target.Value == payer.Value)
					{
						message.Text = "转出和转入不能是同一个账户。";
						return false;
					}
					entry["to_account"] = target.Value;
				}
				else
				{
					entry["category"] = chosen!.Path;
					entry["payee"] = payee.Text.Trim();
					entry["amortize_months"] = amortize.IsChecked == true ? (int)months.Value : 0;
				}
				// An entry loaded as a split but now saved as a single category goes through
				// save_split with one part under the existing id instead of update_transaction.
				if (existing != null && savedParts.Count > 1)
				{
					var whole = await engine.Call("save_split", new JsonObject
					{
						["id"] = Ui.Str(existing["id"]),
						["kind"] = chosen!.Kind,
						["account"] = payer.Value,
						["date"] = DateText(),
						["note"] = note.Text.Trim(),
						["tags"] = Tags(),
						["parts"] = new JsonArray(new JsonObject { ["category"] = chosen.Path, ["amount"] = value }),
					});
					await SaveAttachments(Ui.Str(whole?["items"]?[0]?["id"]));
				}
				else if (existing == null)
				{
					// A new entry's id is read from the reply's "added" object so attachments and
					// extras can be attached to it.
					var added = await engine.Call("add_transaction", entry);
					var id = Ui.Str(added?["added"]?["id"]);
					await SaveAttachments(id);
					await SaveExtras(id);
				}
				else
				{
					entry["id"] = Ui.Str(existing["id"]);
					await engine.Call("update_transaction", entry);
					await SaveAttachments(Ui.Str(existing["id"]));
					await SaveExtras(Ui.Str(existing["id"]));
				}
				return true;
			}
			catch (Exception ex)
			{
				message.Text = ex.Message;
				return false;
			}
		}
	}

	/// <summary>
	/// Turns display paths with " › " separators back into slash form for comparison.
	/// </summary>
	static string Normalize(string path) => path.Replace(" › ", "/");

	/// <summary>
	/// An empty id list returns false without asking. Cancel is the default button, and an engine
	/// failure is shown in its own dialog and returns false.
	/// </summary>
	public static async Task<bool> ConfirmDelete(Engine engine, XamlRoot xamlRoot, IReadOnlyList<string> ids)
	{
		if (ids.Count == 0) return false;
		var answer = await new Dialog
		{
			XamlRoot = xamlRoot,
			Title = ids.Count == 1 ? "删除这笔流水？" : $"删除 {ids.Count} 笔流水？",
			Content = Ui.Secondary("删错了可以按 Ctrl+Z 撤销（锁定或退出账本之前）。", 13),
			PrimaryButtonText = "删除",
			CloseButtonText = "取消",
			DefaultButton = ContentDialogButton.Close,
		}.ShowAsync();
		if (answer != ContentDialogResult.Primary) return false;
		try
		{
			await engine.Call("delete_transactions", new JsonObject { ["ids"] = new JsonArray(ids.Select(i => (JsonNode?)i).ToArray()) });
			return true;
		}
		catch (Exception ex)
		{
			await new Dialog { XamlRoot = xamlRoot, Title = "删除失败", Content = ex.Message, CloseButtonText = "好" }.ShowAsync();
			return false;
		}
	}

	/// <summary>
	/// Shows the chosen category the same way a click inside the picker does.
	/// </summary>
	static void DressDropDown(DropDownButton b, CategoryItem c) => b.Content = c.Path.Replace("/", " › ");

	private record Option(string Title, string Value, string Kind)
	{
		/// <summary>
		/// ComboBox shows an item's ToString when no template is set, so accounts display by name.
		/// </summary>
		public override string ToString() => Title;
	}

	/// <summary>
	/// Parent holds the first path segment for child categories and is null at the top level. Id
	/// defaults to empty.
	/// </summary>
	private record CategoryItem(string Kind, string Path, string Name, string? Parent, string Id = "");
}
