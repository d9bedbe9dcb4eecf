/*
 * Builds three dialog flows for the main window: adding an account, the about box and creating a
 * new ledger. Adding an account reloads the window when it succeeds. Creating a ledger first
 * collects input in a dialog whose primary-button handler validates it, picks a save file and
 * hides the dialog. Captured locals carry the result back to the code after ShowAsync. That code
 * then starts a fresh engine, loads and checks the license, sends a "create" request and switches
 * to the main view.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Zalvavio;

public sealed partial class MainWindow
{
    /// <summary>
    /// This is an event handler, so it is async void. It reloads only when AccountDialog.Add
    /// returns true; a false result leaves the window as it was.
    /// </summary>
    async void AddAccountClick(object sender, RoutedEventArgs e)
    {
        if (!await AccountDialog.Add(engine, root.XamlRoot)) return;
        await Reload();
    }

    async Task ShowAbout()
    {
        var build = typeof(App).Assembly.GetName().Version;
        var body = new StackPanel { Spacing = 10, Width = 380 };
        body.Children.Add(Ui.Text(Caption, 20, bold: true));
        body.Children.Add(Ui.Secondary($"Windows 版 {build?.ToString(3)} · {License.TierTitle} · 记录当下\u3000筹划未来", 13));
        var font = Ui.Secondary("界面字体：HarmonyOS Sans SC，版权所有 © 2021 华为终端有限公司，按《HarmonyOS Sans 字体许可协议》随本软件附带，协议全文见安装目录下的 Assets\\Fonts\\LICENSE.txt。", 12);
        font.TextWrapping = TextWrapping.Wrap;
        body.Children.Add(font);
        var links = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        var site = new HyperlinkButton { Content = "访问官网", Padding = new Thickness(0) };
        site.Click += (_, _) => Open("https://www.ledger-site.example");
        var mail = new HyperlinkButton { Content = "联系客服（service@ledger-site.example）", Padding = new Thickness(0) };
        mail.Click += (_, _) => Open("mailto:service@ledger-site.example");
        links.Children.Add(site);
        links.Children.Add(mail);
        body.Children.Add(links);
        body.Children.Add(Ui.Secondary("© 2026 筹记 ZalvaVio · www.ledger-site.example", 12));
        var clicked = await new Dialog
        {
            XamlRoot = root.XamlRoot, Title = "关于筹记", Content = body,
            SecondaryButtonText = "检查更新", CloseButtonText = "好",
        }.ShowAsync();
        // Only the secondary button goes on to the update check. The window's Close method is
        // handed to it along with the XamlRoot.
        if (clicked == ContentDialogResult.Secondary)
            await Updater.CheckNow(root.XamlRoot, Close);
    }

    async Task NewLedger()
    {
        var name = new TextBox { Header = "账本名称", Text = "我的账本", Width = 360 };
        var password = new PasswordBox { Header = "密码（至少 6 位）", Width = 360 };
        var again = new PasswordBox { Header = "再输一次", Width = 360 };
        // Id is what goes to the engine, Name labels the combo item, Hint is shown under it, and
        // Pro adds a suffix to the label.
        var scenes = new (string Id, string Name, string Hint, bool Pro)[]
        {
            ("family", "家庭日常", "吃穿住行、孩子老人、人情往来，一家人的收支", false),
            ("personal", "个人记账", "一个人的日常开销，分类精简", false),
            ("business", "生意经营", "小店、网店、工作室：进货、人工、房租、推广、税费", true),
            ("freelance", "自由职业", "接项目、写稿、咨询：工作开支和生活开销分开", true),
            ("renovation", "装修", "设计、硬装、主材、家具家电，看清装修花了多少", false),
            ("travel", "旅行", "一次旅行的交通、住宿、餐饮、门票", false),
        };
        // The copy option is appended after the scenes, so its index equals scenes.Length: 6 with
        // six scenes.
        var copyIndex = scenes.Length;
        var categories = new ComboBox
        {
            Header = "记账场景", Width = 360, SelectedIndex = 0,
            ItemsSource = scenes.Select(s => s.Name + (s.Pro ? "（专业版）" : "")).Append("复制另一本账的分类").ToList(),
        };
        var sceneHint = Ui.Secondary(scenes[0].Hint, 12);
        sceneHint.TextWrapping = TextWrapping.Wrap;
        sceneHint.Width = 360;

        var source = new TextBox { Header = "从这本账复制", PlaceholderText = "选择 .mldg 账本文件", Width = 280,
                                    Text = Settings.LastLedger is { } last && File.Exists(last) ? last : "" };
        var pick = new Button { Content = "浏览…", VerticalAlignment = VerticalAlignment.Bottom };
        var sourcePassword = new PasswordBox { Header = "这本账的密码", PlaceholderText = "和新账本的密码相同可不填", Width = 360 };
        var browse = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        browse.Children.Add(source);
        browse.Children.Add(pick);
        var copyHint = Ui.Secondary("只复制分类（含子分类和隐藏的分类），不带流水、账户和预算。", 12);
        copyHint.TextWrapping = TextWrapping.Wrap;
        var copying = new StackPanel { Spacing = 12, Visibility = Visibility.Collapsed };
        copying.Children.Add(browse);
        copying.Children.Add(sourcePassword);
        copying.Children.Add(copyHint);

        categories.SelectionChanged += (_, _) =>
        {
            copying.Visibility = categories.SelectedIndex == copyIndex ? Visibility.Visible : Visibility.Collapsed;
            // The copy item has no hint, so the hint text is cleared.
            sceneHint.Text = categories.SelectedIndex < scenes.Length ? scenes[categories.SelectedIndex].Hint : "";
        };
        // The browse handler gets this window and the source box through a NewLedgerForm instance.
        pick.Click += new NewLedgerForm { owner = this, source = source }.BrowseSource;
        var error = Ui.Text("", 13, color: Ui.Solid(Ui.Red));
        error.TextWrapping = TextWrapping.Wrap;
        var note = Ui.Secondary("密码无法找回，请记好。下一步选择保存位置；放在 iCloud 云盘或 OneDrive 里，就能和 Mac、iPhone 共用这本账。", 12);
        note.TextWrapping = TextWrapping.Wrap;
        var body = new StackPanel { Spacing = 12, Width = 360, Children = { name, password, again,
            categories, sceneHint, copying, note, error } };
        var dialog = new Zalvavio.Dialog { XamlRoot = root.XamlRoot, Title = "新建账本", Content = Ui.DialogScroll(body, root.XamlRoot),
                                          PrimaryButtonText = "选择保存位置…", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary };
        string? path = null, from = null, fromPassword = null, scene = null;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // Cancelling the close keeps the dialog open on every early return, so the user can
            // correct input. Only the Hide below closes it.
            args.Cancel = true;
            if (name.Text.Trim().Length == 0)
            {
                error.Text = "账本名称不能是空的。";
                return;
            }
            // Passwords that are too short or do not match return without setting any error text.
            if (password.Password.Length < 6 || password.Password != again.Password) return;
            // An index at or past scenes.Length means the copy option is chosen. In that case the
            // source file must be named and must exist.
            if (categories.SelectedIndex >= scenes.Length)
            {
                if (source.Text.Trim().Length == 0)
                {
                    source.Focus(FocusState.Programmatic);
                    return;
                }
                if (!File.Exists(source.Text.Trim()))
                {
                    error.Text = "找不到这个账本文件。";
                    return;
                }
                from = source.Text.Trim();
                fromPassword = sourcePassword.Password;
            }
            else if (categories.SelectedIndex > 0)
                scene = scenes[categories.SelectedIndex].Id;
            // FileSavePicker in a desktop window needs the window handle set through
            // InitializeWithWindow before it is shown.
            var save = new FileSavePicker { SuggestedFileName = name.Text.Trim(), SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
            save.FileTypeChoices.Add("筹记账本", new List<string> { ".mldg" });
            InitializeWithWindow.Initialize(save, WindowNative.GetWindowHandle(this));
            // If the picker is cancelled, the dialog stays open and path stays null.
            if (await save.PickSaveFileAsync() is not { } file) return;
            path = file.Path;
            dialog.Hide();
        };
        // Hide makes ShowAsync answer None, so path alone tells: it stays null unless a save
        // location was picked, so closing or cancelling never creates a ledger.
        await dialog.ShowAsync();
        if (path is null) return;
        try
        {
            // An empty file at the path is deleted before creation. A non-empty one throws, so an
            // existing file is never overwritten.
            if (File.Exists(path))
            {
                if (new FileInfo(path).Length > 0) throw new EngineException("这个位置已经有同名文件了，请换个名字。");
                File.Delete(path);
            }
            // A new engine replaces the field. The license is loaded against it before AdmitLedger
            // can refuse, and a refusal returns with no message.
            engine = Live();
            await License.Load(engine);
            if (!await License.AdmitLedger(root.XamlRoot, path)) return;
            var create = new JsonObject { ["path"] = path, ["password"] = password.Password, ["name"] = name.Text.Trim(),
                ["backups"] = Backups.Folder, ["keep"] = Backups.Keep };
            // Copying categories takes precedence over a scene. Index 0 ("family") leaves scene
            // null, and a "family" Id is also skipped, so no scene key is sent for it.
            if (from is not null)
            {
                create["categories_from"] = from;
                create["categories_password"] = fromPassword;
            }
            else if (scene is not null && scene != "family")
                create["scene"] = scene;
            await engine.Request("create", create);
            // The path is stored both as the last ledger in settings and as Ui.LedgerPath.
            Settings.LastLedger = Ui.LedgerPath = path;
            Program.NoteRecent(path);                         // 新建的也记进「最近」，不然「打开最近」里没它
            // The new ledger replaces any open sample, so the sample flag is cleared before the
            // main view is shown.
            sampleOpen = false;
            ShowMain();
            // A new ledger starts with the guide, once the main view has drawn.
            ShowGuideLater();
            License.Recheck(false);
        }
        catch (Exception e)
        {
            // Any failure, including the existing-file EngineException, is shown by its message
            // text.
            await new Zalvavio.Dialog { XamlRoot = root.XamlRoot, Title = "无法新建账本", Content = e.Message, CloseButtonText = "好" }.ShowAsync();
        }
    }
}
