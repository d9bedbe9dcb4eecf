using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Zalvavio;

/// <summary>
/// 新手引导：说清头两步，每步一个按钮。
/// </summary>
internal static class Onboarding
{
    /// <summary>
    /// "entry" opens the daily entry, "import" the statement import, null nothing. With no account
    /// yet, the first step is adding one; once it is added the guide starts over.
    /// </summary>
    public static async Task<string?> Show(Engine engine, XamlRoot root)
    {
        var none = ((await engine.Call("list_accounts"))?["accounts"]?.AsArray().Count ?? 0) == 0;
        var text = none
            ? "第一步，新增一个账户：现金、储蓄卡、信用卡、支付宝余额都算一个账户。\n第二步，记下第一笔收支，或者把银行、微信、支付宝的流水导进来。"
            : "第一步，记一笔：买了什么、花了多少，选好收支项目和账户就行。\n第二步，把银行、微信、支付宝的流水导进来，以前的账一次补齐。";
        var body = Ui.Text(text, 14);
        body.TextWrapping = TextWrapping.Wrap;
        var dialog = new Dialog
        {
            XamlRoot = root,
            Title = "开始记账",
            Content = body,
            PrimaryButtonText = none ? "新增账户" : "记一笔",
            SecondaryButtonText = "导入流水",
            CloseButtonText = "以后再说",
            DefaultButton = ContentDialogButton.Primary,
        };
        switch (await dialog.ShowAsync())
        {
            case ContentDialogResult.Primary when none:
                return await AccountDialog.Add(engine, root) ? await Show(engine, root) : null;
            case ContentDialogResult.Primary:
                return "entry";
            case ContentDialogResult.Secondary:
                return "import";
            default:
                return null;
        }
    }
}
