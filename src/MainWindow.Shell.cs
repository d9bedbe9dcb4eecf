/*
 * Builds the unlock screen and the main window shell, and moves the window between them.
 * ShowUnlock collects a ledger path and password, opens the ledger through the engine after
 * loading the licence, then calls ShowMain. ShowMain resets navigation, builds the shell once and
 * reuses it after that, turns on undo through EnableUndo and opens the start page. Several fields
 * are shared by these methods. A non-null unlockPassword marks the unlock screen as showing, and
 * mainShown together with engine decides whether a sync, a dropped bill or a width change should
 * act at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI.Core;

namespace Zalvavio;

public sealed partial class MainWindow : Window {
  /// <summary>
  /// Replaces everything in root with the unlock form. A non-null message appears in red under the
  /// open button. When opening fails, the open handler calls this method again with the exception
  /// text.
  /// </summary>
  void ShowUnlock(string? message = null) {
    // A path passed at launch, or the one a failed open was given, wins over the last ledger. It
    // is cleared at once so a later unlock screen falls back to the last ledger.
    var path = new TextBox { Header = "账本文件", PlaceholderText = "例如 C:\\Users\\你\\iCloudDrive\\我的账本.mldg", Text = Program.OpenPath ?? Settings.LastLedger ?? "", Width = 420 };
    Program.OpenPath = null;
    var browse = new Button { Content = "浏览…", VerticalAlignment = VerticalAlignment.Bottom };
    var password = new PasswordBox { Header = "密码", Width = 504 };
    var open = new Button { Content = "打开账本", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"], HorizontalAlignment = HorizontalAlignment.Stretch };
    var create = new HyperlinkButton { Content = "新建账本…", HorizontalAlignment = HorizontalAlignment.Center };
    // The error line starts out holding the message, or empty text when there is none. Setting its
    // Text later triggers the screen-reader announcement registered below.
    var error = Ui.Text(message ?? "", 13, false, Ui.Solid(Ui.Red));
    var busy = new ProgressRing { IsActive = false, Width = 20, Height = 20 };
    browse.Click += async (_, _) => {
      var dialog = new Microsoft.Windows.Storage.Pickers.FileOpenPicker(AppWindow.Id) {
        SuggestedStartLocation = Microsoft.Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
        CommitButtonText = "打开"
      };
      // The picker lists only .mldg files, and a cancelled pick leaves the path box as it was.
      dialog.FileTypeFilter.Add(".mldg");
      var file = await dialog.PickSingleFileAsync();
      if (file != null) path.Text = file.Path;
    };
    open.Click += async (_, _) => {
      var location = path.Text.Trim();
      // An empty path, whether blank or all spaces, or an empty password stops here before any
      // engine call.
      if (location.Length == 0 || password.Password.Length == 0) { error.Text = "请填写账本位置和密码。"; return; }
      error.Text = ""; busy.IsActive = true;
      // The inputs stay disabled while the open is under way. The refusal branch turns them back
      // on. On an exception the whole screen is rebuilt with fresh controls instead.
      open.IsEnabled = create.IsEnabled = password.IsEnabled = false;
      try {
        // One engine for the process, with the licence loaded into it before the ledger opens.
        engine = Live();
        await License.Load(engine);
        // The open request carries the path, the password, the backup folder and the number of
        // backups to keep.
        await engine.Request("open", new JsonObject { ["path"] = location, ["password"] = password.Password, ["backups"] = Backups.Folder, ["keep"] = Backups.Keep });
        // A refused ledger is closed again and never recorded as last or recent.
        if (!await License.AdmitLedger(root.XamlRoot, location)) {
          await engine.Request("close", null);
          busy.IsActive = false; open.IsEnabled = create.IsEnabled = password.IsEnabled = true;
          return;
        }
        // The ledger path is recorded in settings and in Ui only after the licence admits the
        // ledger.
        Settings.LastLedger = Ui.LedgerPath = location;
        Program.NoteRecent(location);
        // Clearing sampleOpen makes ShowMain label the ledger button with the file name instead of
        // the sample label.
        sampleOpen = false;
        ShowMain();
        License.Recheck(false);
      }
      catch (Exception ex) { Program.OpenPath = location; ShowUnlock(ex.Message); }
    };
    // Enter in the password box invokes the open button through its automation peer. Keyboard
    // users therefore go through the same validation and handler as a click.
    password.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(open).Invoke(); };
    var paths = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
    paths.Children.Add(path); paths.Children.Add(browse);
    var unlockPanel = new StackPanel { Spacing = 8, Width = 504 };
    unlockPanel.Children.Add(paths); unlockPanel.Children.Add(password); unlockPanel.Children.Add(open);
    var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
    status.Children.Add(busy); status.Children.Add(error);
    unlockPanel.Children.Add(status);
    // Only non-empty error text is announced, so clearing the error stays silent.
    error.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) => { if (error.Text.Length > 0) AccessibilityHelper.Announce(this, error.Text); });
    // Announces progress each time the ring starts or stops. While active it says the ledger is
    // opening. Once stopped, it reads the error text if there is one and otherwise says the ledger
    // is open.
    busy.RegisterPropertyChangedCallback(ProgressRing.IsActiveProperty, (_, _) => AccessibilityHelper.Announce(this, busy.IsActive ? "正在打开账本" : error.Text.Length == 0 ? "账本已打开" : error.Text));
    var links = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
    links.Children.Add(create);
    var sampleLink = new HyperlinkButton { Content = "看看示例账本" };
    // Opens the sample ledger through Start instead of the path and password form.
    sampleLink.Click += async (_, _) => await Start();
    links.Children.Add(sampleLink);
    unlockPanel.Children.Add(links);
    create.Click += async (_, _) => await NewLedger();
    var cluster = new StackPanel { Spacing = 5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(16, 4, 16, 8) };
    // The panel returned by Ui.Staggered replaces cluster, and that returned panel is the one
    // filled and shown.
    cluster = Ui.Staggered(cluster);
    var icon = new Image { Width = 44, Height = 44, VerticalAlignment = VerticalAlignment.Center,
      Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Zalvavio-mark.png"))) { DecodePixelWidth = 120 } };
    var wordmark = Ui.Text("筹记", 40, true);
    wordmark.VerticalAlignment = VerticalAlignment.Center;
    var lockup = new Grid { HorizontalAlignment = HorizontalAlignment.Center, ColumnSpacing = 12 };
    // There are three auto columns: icon, wordmark, and an empty Border as wide as the icon. The
    // Border balances the icon so the wordmark sits in the centre of the lockup.
    foreach (var w in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto })
      lockup.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
    Grid.SetColumn(wordmark, 1);
    lockup.Children.Add(icon); lockup.Children.Add(wordmark); lockup.Children.Add(new Border { Width = 44 });
    // Places the empty spacer Border, child index 2, in the third column.
    Grid.SetColumn((FrameworkElement)lockup.Children[2], 2);
    var slogan = Ui.Secondary("记录当下\u3000筹划未来", 18);
    var motto = Ui.Secondary("安全、私密的家庭财务管家", 14);
    foreach (var line in new TextBlock[] { slogan, motto }) {
      line.HorizontalAlignment = HorizontalAlignment.Center;
      line.TextAlignment = TextAlignment.Center;
    }
    cluster.Children.Add(lockup); cluster.Children.Add(slogan); cluster.Children.Add(motto);
    cluster.Children.Add(Ui.Card(unlockPanel, 16));
    root.Children.Clear();
    root.Children.Add(new ScrollViewer { Content = cluster, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    // A non-null unlockPassword tells SyncFromDisk that the unlock screen is up. ShowMain sets it
    // back to null.
    unlockPassword = password;
    // Focus waits for Loaded because the box is not yet in the visual tree when this method
    // returns.
    password.Loaded += (_, _) => password.Focus(FocusState.Programmatic);
  }

  /// <summary>
  /// Does nothing unless an engine exists, the main shell is showing and the unlock screen is not.
  /// It reloads only when the sync response has a "changed" value of true. A missing or null field
  /// counts as unchanged, and any exception is swallowed.
  /// </summary>
  async Task SyncFromDisk() {
    if (engine == null || !mainShown || unlockPassword != null) return;
    try {
      var response = await engine.Request("sync");
      if (response?["changed"]?.GetValue<bool>() == true) await Reload();
    } catch { }
  }

  /// <summary>
  /// Resets the state of the previous ledger first. Clearing history and setting historyIndex to -1
  /// leaves back and forward with nothing to go to. Emptying both panes makes them build again for
  /// the new ledger.
  /// </summary>
  void ShowMain() {
    unlockPassword = null;
    mainShown = true;
    history.Clear();
    historyIndex = -1;
    DataPages.Forget();
    leftPane.Content = null;
    page.Content = null;
    // Compact mode is worked out from root's width only once layout has given it a size. Before
    // that the previous leftCompact value is kept.
    if (root.ActualWidth > 0) {
      leftCompact = root.ActualWidth < CompactBelow;
      leftHost.Width = leftCompact ? 56 : 244;
    }
    // The shell grid and its handlers are created on the first call only. Later calls reattach the
    // same grid.
    shell ??= Shell();
    root.Children.Clear();
    root.Children.Add(shell);
    // The ledger button reads "示例账本" for the sample. Otherwise it shows the last ledger's file
    // name without its extension, or "账本" when there is none.
    ledgerButton.Content = Ui.IconText("\uE82D", sampleOpen ? "示例账本" : (Settings.LastLedger is { } p ? System.IO.Path.GetFileNameWithoutExtension(p) : "账本"), 14);
    // Undo setup runs without being awaited, so the start page opens at once.
    _ = EnableUndo();
    // Goes to the StartPages entry whose key matches Settings.StartPage. When that gives no Start
    // location, it uses the data overview.
    Go(StartPages.FirstOrDefault(p => p.Key == Settings.StartPage).Start ?? new Location("data", "overview", null));
  }

  /// <summary>
  /// Resets the month start to 1 before asking the engine. A reply is used only if it lies between
  /// 1 and 28, so 0 or 31 leaves 1 in place. An EngineException from the settings read is ignored,
  /// so undo_enable is still attempted.
  /// </summary>
  async Task EnableUndo() {
    Periods.MonthStart = 1;
    try {
      if (engine != null && (int)Ui.Num((await engine.Request("daily_settings"))?["month_start"]) is var s && s is >= 1 and <= 28) Periods.MonthStart = s;
    } catch (EngineException) { }
    try { if (engine != null) await engine.Request("undo_enable"); } catch (EngineException) { }
  }

  /// <summary>
  /// The items are rebuilt each time the menu opens, so the list follows the current settings.
  /// Ledgers whose file no longer exists are left out.
  /// </summary>
  MenuFlyout LedgerMenu() {
    var menu = new MenuFlyout();
    menu.Opening += (_, _) => {
      menu.Items.Clear();
      var current = Settings.LastLedger;
      foreach (var path in Settings.Ledgers.Where(File.Exists)) {
        // Paths are compared in full form without regard to case, so C:\A\b.mldg and c:\a\B.MLDG
        // count as the same ledger. No item is marked current while the sample is open.
        var same = !sampleOpen && current != null && System.IO.Path.GetFullPath(path).Equals(System.IO.Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase);
        var item = new ToggleMenuFlyoutItem { Text = System.IO.Path.GetFileNameWithoutExtension(path), IsChecked = same };
        ToolTipService.SetToolTip(item, path);
        item.Click += async (_, _) => {
          // Clicking a toggle item flips its check mark, so the mark is set back to whether this
          // ledger is the current one.
          item.IsChecked = same;
          if (same) return;
          await Lock();
          // ShowUnlock fills its path box from Settings.LastLedger unless Program.OpenPath is set,
          // which is why the path is stored before it is called.
          Settings.LastLedger = path;
          ShowUnlock(null);
        };
        menu.Items.Add(item);
      }
      // The separator is added only when at least one ledger was listed above it.
      if (menu.Items.Count > 0) menu.Items.Add(new MenuFlyoutSeparator());
      var create = new MenuFlyoutItem { Text = "新建账簿…", Icon = Ui.Icon("\uE8A5", 16), KeyboardAcceleratorTextOverride = "Ctrl+Shift+N" };
      create.Click += async (_, _) => {
        await Lock();
        await NewLedger();
      };
      var other = new MenuFlyoutItem { Text = "打开其他账簿…", Icon = Ui.Icon("\uE8E5", 16), KeyboardAcceleratorTextOverride = "Ctrl+O" };
      other.Click += async (_, _) => {
        await Lock();
      };
      menu.Items.Add(create);
      menu.Items.Add(other);
    };
    return menu;
  }

  /// <summary>
  /// The warm theme gets a solid window colour. Otherwise the solid base brush is used only where
  /// Mica is not supported, and the background is left alone where it is.
  /// </summary>
  void PaintFrame() {
    if (Ui.Warm) frame.Background = Ui.Solid(Ui.WarmWindow);
    else if (!Microsoft.UI.Composition.SystemBackdrops.MicaController.IsSupported()) frame.Background = Ui.Res("SolidBackgroundFillColorBaseBrush");
  }
  /// <summary>
  /// Every colour is chosen by Ui.Warm. The dividers and the buttons in bareButtons are restyled
  /// along with the page surface.
  /// </summary>
  void PaintShell() {
    surface.Background = Ui.Warm ? Ui.Solid(Ui.WarmPage) : Ui.Res("LayerFillColorDefaultBrush");
    surface.BorderBrush = Ui.Warm ? Ui.Solid(Ui.WarmStroke) : Ui.Res("CardStrokeColorDefaultBrush");
    foreach (var d in dividers) d.Background = Ui.Warm ? Ui.Solid(Ui.WarmStroke) : Ui.Res("DividerStrokeColorDefaultBrush");
    foreach (var b in bareButtons) Ui.Subtle(b);
  }
  /// <summary>
  /// In compact mode only the icon is shown, so the button fits the narrow layout.
  /// </summary>
  void FitUpdateButton() => updateButton.Content = leftCompact ? Ui.Icon("\uE896", 16) : Ui.IconText("\uE896", "有新版本", 14);

  /// <summary>
  /// Builds the top bar, the left pane and page surface, and the status row. It also registers the
  /// keyboard shortcuts, drag and drop, and the compact-width switch on the returned grid.
  /// </summary>
  Grid Shell() {
    var menuButton = Ui.Subtle(new DropDownButton { Content = Ui.IconText("\uE700", "筹记", 14), Flyout = MainMenu() });
    back.Click += (_, _) => _ = GoHistory(-1);
    forward.Click += (_, _) => _ = GoHistory(1);
    Ui.Tip(back, "后退（Alt+←）");
    Ui.Tip(forward, "前进（Alt+→）");
    AutomationProperties.SetName(menuButton, "筹记菜单");
    var moduleMenu = new MenuFlyout();
    foreach (var m in Modules) {
      var item = new MenuFlyoutItem { Text = m.Title, KeyboardAcceleratorTextOverride = m.Hint, Icon = Ui.Icon(ModuleGlyph(m.Key), 16), };
      var key = m.Key;
      item.Click += (_, _) => Go(new Location(key, DefaultPage(key), null));
      moduleMenu.Items.Add(item);
    }
    moduleButton.Flyout = moduleMenu;
    moduleButton.MinWidth = 120;
    var recordButton = Ui.Subtle(new DropDownButton { Content = Ui.IconText("\uE710", "记账", 14), Flyout = RecordMenu(null) });
    var syncButton = Ui.Subtle(new Button { Content = new SymbolIcon(Symbol.Sync)});
    var searchButton = Ui.Subtle(new Button { Content = new SymbolIcon(Symbol.Find)});
    Ui.Tip(searchButton, "搜索（Ctrl+K）");
    searchButton.Click += (_, _) => _ = ShowSearch();
    ledgerButton.Flyout = LedgerMenu();
    ToolTipService.SetToolTip(ledgerButton, "切换或新建账簿");
    // These buttons are collected so that PaintShell can apply Ui.Subtle to them again.
    bareButtons.AddRange(new Control[] { menuButton, recordButton, syncButton, searchButton, back, forward, moduleButton, ledgerButton });
    Ui.Tip(syncButton, "同步（合并其他设备的改动）");
    syncButton.Click += async (_, _) => await SyncFromDisk();
    var menuCluster = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
    // Each null entry becomes a 4-pixel Border, which adds gaps between the button groups.
    foreach (var item in new UIElement[] { menuButton, ledgerButton, null, back, forward, null, moduleButton, recordButton }) {
      menuCluster.Children.Add(item ?? new Border { Width = 4 });
    }
    FitUpdateButton();
    Ui.Tip(updateButton, "有新版本，点这里更新");
    updateButton.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
    // The update button shows only if Updater.Available is non-null when the shell is built.
    updateButton.Visibility = Updater.Available == null ? Visibility.Collapsed : Visibility.Visible;
    updateButton.Click += async (_, _) => await Updater.Offer(root.XamlRoot, Close);
    // The star column takes the spare width, which pushes the update, search and sync buttons to
    // the right edge.
    var bar = Ui.Row(new[] { Ui.Star(), GridLength.Auto, GridLength.Auto, GridLength.Auto }, menuCluster, updateButton, searchButton, syncButton);
    bar.Padding = new Thickness(8, 2, 12, 8);
    leftHost.Child = leftPane;
    leftHost.Width = leftCompact ? 56 : 244;
    surface.Child = page;
    surface.BorderThickness = new Thickness(1, 1, 0, 1);
    // The surface has no right border and rounds only its left corners: 16 pixels in the warm
    // theme, 8 otherwise.
    surface.CornerRadius = new CornerRadius(Ui.Warm ? 16 : 8, 0, 0, Ui.Warm ? 16 : 8);
    PaintShell();
    var content = Ui.Row(new[] { GridLength.Auto, Ui.Star() }, leftHost, surface);
    content.ColumnSpacing = 0;
    var status = new Border { Child = statusBar, Padding = new Thickness(16, 5, 16, 6) };
    var shell = new Grid();
    shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    shell.RowDefinitions.Add(new RowDefinition { Height = Ui.Star() });
    shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    Grid.SetRow(content, 1);
    Grid.SetRow(status, 2);
    shell.Children.Add(bar); shell.Children.Add(content); shell.Children.Add(status);
    var ctrl = VirtualKeyModifiers.Control;
    // Entries are checked in the order they are added, and the first one whose key and modifiers
    // match runs.
    var accelerators = new List<(VirtualKey Key, VirtualKeyModifiers Modifiers, Func<Task> Action)>();
    void AddAccelerator(VirtualKey key, VirtualKeyModifiers modifiers, Func<Task> action) => accelerators.Add((key, modifiers, action));
    // Reads the live key state on the UI thread instead of the key event, which carries only the
    // Alt state.
    static bool Down(VirtualKey key) => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);
    AddAccelerator(VirtualKey.Number1, ctrl, () => Go(new Location("data", "overview", null)));
    AddAccelerator(VirtualKey.Number2, ctrl, () => Go(new Location("reports", DefaultPage("reports"), null)));
    AddAccelerator(VirtualKey.Number3, ctrl, () => Go(new Location("analysis", DefaultPage("analysis"), null)));
    AddAccelerator(VirtualKey.F1, VirtualKeyModifiers.None, () => Record("daily", AccountInView()));
    AddAccelerator(VirtualKey.F2, VirtualKeyModifiers.None, () => Record("transfer", AccountInView()));
    AddAccelerator(VirtualKey.F5, VirtualKeyModifiers.None, Reload);
    AddAccelerator(VirtualKey.B, ctrl, OpenBackups);
    // Ctrl+O locks the ledger, the same shortcut text the ledger menu shows for opening another
    // ledger.
    AddAccelerator(VirtualKey.O, ctrl, Lock);
    AddAccelerator(VirtualKey.N, ctrl | VirtualKeyModifiers.Shift, async () => { await Lock(); await NewLedger(); });
    AddAccelerator(VirtualKey.B, ctrl | VirtualKeyModifiers.Shift, () => ScanBill());
    AddAccelerator(VirtualKey.P, ctrl, () => Go(new Location("data", "plans", null)));
    // VirtualKeyModifiers.Menu is the Alt key, so this is Ctrl+Alt+C.
    AddAccelerator(VirtualKey.C, ctrl | VirtualKeyModifiers.Menu, () => Go(new Location("data", "calendar", null)));
    AddAccelerator(VirtualKey.L, ctrl, () => Go(new Location("data", "limits", null)));
    AddAccelerator(VirtualKey.U, ctrl, RefreshQuotes);
    AddAccelerator(VirtualKey.K, ctrl, ShowSearch);
    AddAccelerator(VirtualKey.F, ctrl, () => {
      DataPages.FindBox?.Focus(FocusState.Keyboard);
      DataPages.FindBox?.SelectAll();
      return Task.CompletedTask;
    });
    AddAccelerator(VirtualKey.Z, ctrl, () => Undo(false));
    AddAccelerator(VirtualKey.Y, ctrl, () => Undo(true));
    AddAccelerator(VirtualKey.Left, VirtualKeyModifiers.Menu, () => GoHistory(-1));
    AddAccelerator(VirtualKey.Right, VirtualKeyModifiers.Menu, () => GoHistory(1));
    shell.PreviewKeyDown += (_, e) => {
      // Modifiers are read from live key state and must equal an entry exactly, so Ctrl+Shift+B
      // scans a bill and never also fires Ctrl+B.
      var modifiers = (e.KeyStatus.IsMenuKeyDown ? VirtualKeyModifiers.Menu : VirtualKeyModifiers.None)
        | (Down(VirtualKey.Control) ? VirtualKeyModifiers.Control : VirtualKeyModifiers.None)
        | (Down(VirtualKey.Shift) ? VirtualKeyModifiers.Shift : VirtualKeyModifiers.None);
      foreach (var accelerator in accelerators)
        if (e.Key == accelerator.Key && modifiers == accelerator.Modifiers) {
          // Handled stops the key from going further. The action's task is not awaited, and the
          // loop ends after the first match.
          e.Handled = true;
          _ = accelerator.Action();
          break;
        }
    };
    // Hides the tooltips that would otherwise list keyboard accelerators.
    shell.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
    shell.AllowDrop = true;
    // A copy is offered only when the drag carries storage items. For any other drag no operation
    // is accepted.
    shell.DragOver += (_, e) => {
      if (e.DataView != null && e.DataView.Contains(StandardDataFormats.StorageItems)) { e.AcceptedOperation = DataPackageOperation.Copy; e.DragUIOverride.Caption = "打开这个账本"; }
    };
    shell.Drop += async (_, e) => {
      try {
        var items = await e.DataView.GetStorageItemsAsync();
        // Only the first .mldg file counts (extension matched case-insensitively); it opens the
        // way a file from Explorer does: the unlock screen offers it. Anything else dropped is
        // read as a bill. Drop failures are swallowed.
        var file = items.OfType<Windows.Storage.StorageFile>().FirstOrDefault(f => f.Name.EndsWith(".mldg", StringComparison.OrdinalIgnoreCase));
        // OpenPath is set before Lock, so the unlock screen that follows offers the dropped file
        // instead of the last ledger.
        if (file != null) { Program.OpenPath = file.Path; await Lock(); }
        else if (engine != null && mainShown && await BillScan.Dropped(e.DataView) is { } bill) await ScanBill(bill);
      } catch { }
    };
    // Whether the layout is compact depends on the shell's width. Below CompactBelow the left pane
    // is 56 pixels wide, and otherwise 244.
    shell.SizeChanged += async (_, _) => {
      var compact = shell.ActualWidth < CompactBelow;
      // A resize that stays on the same side of CompactBelow changes nothing.
      if (compact == leftCompact) return;
      leftCompact = compact;
      leftHost.Width = compact ? 56 : 244;
      FitUpdateButton();
      // Runs only when the width crosses CompactBelow. Content and signature are both cleared so
      // the pane is built again for the new width.
      if (!mainShown) return;
      leftPane.Content = null;
      leftSignature = null;
      await RefreshLeft(true);
    };
    return shell;
  }
}
