/*
 * Runs the window's search and opens the sample ledger. ShowSearch turns the chosen hit's Kind
 * into a Location for Go, but opens a transaction in EntryDialog and reloads only if the dialog
 * reports a change. Start creates a sample file under local application data, then marks the
 * sample as open and shows the main view; on any failure it shows the exception message instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

using Microsoft.UI.Xaml;

namespace Zalvavio;

public sealed partial class MainWindow : Window
{
    /// <summary>搜索：按命中的种类跳到对应页面；交易直接打开那一笔来改。</summary>
    async Task ShowSearch()
    {
        // Search does nothing until an engine exists and the main view is shown.
        if (engine is null || !mainShown) return;
        Search.Hit? hit;
        try { hit = await Search.Show(engine, root.XamlRoot); }
        catch (COMException) { return; }
        if (hit is null) return;
        switch (hit.Kind)
        {
            case "account":
                // Only an account hit passes its Id, so the register opens on that account; other
                // kinds open their list page with nothing selected.
                await Go(new Location("data", "register", hit.Id));
                break;
            case "security":
                await Go(new Location("data", "investments", null));
                break;
            case "plan":
                await Go(new Location("data", "plans", null));
                break;
            case "loan":
                await Go(new Location("data", "loans", null));
                break;
            case "policy":
                await Go(new Location("data", "insurance", null));
                break;
            case "transaction":
                try
                {
                    var res = await engine.Request("entries", new JsonObject { ["ids"] = new JsonArray(hit.Id) });
                    // Only the first returned item is used; an empty or missing result opens no
                    // dialog.
                    var item = res?["items"]?.AsArray().FirstOrDefault();
                    if (item is not null && await EntryDialog.Show(engine, root.XamlRoot, item, "daily", null, null, null, false) != EntryResult.None)
                        await Reload();
                }
                catch (Exception ex) { await MasterData.Fail(root.XamlRoot, ex); }
                break;
        }
    }

    /// <summary>示例账本跑起来之前总会走到这里：先看能不能散出一个引擎来。</summary>
    async Task Start()
    {
        try
    {
        engine = Live();
        await License.Load(engine);
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalvavio", "示例账本.mldg");
        // Makes sure the Zalvavio folder exists before the engine is asked to write the file
        // there.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // 密码用完即弃：每一次再开示例账本都重配一把钥匙
        await engine.Request("create_sample", new JsonObject { ["path"] = path, ["password"] = Guid.NewGuid().ToString() });
        // These run only after create_sample succeeds; any earlier exception skips them and goes
        // to the error dialog.
        sampleOpen = true;
        Ui.LedgerPath = path;
        ShowMain();
    }
        catch (Exception ex)
    {
        await new Dialog
        {
            XamlRoot = root.XamlRoot,
            Title = "无法打开示例账本",
            Content = ex.Message,
            CloseButtonText = "好",
        }.ShowAsync();
    }
    }

    struct LastInput
    {
        public uint Size;
        public uint Time;
    }
}
