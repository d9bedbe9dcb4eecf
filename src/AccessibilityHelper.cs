using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;

namespace Zalvavio;

/// <summary>给读屏软件的播报。</summary>
internal static class AccessibilityHelper
{
    /// <summary>
    /// Read out through the window content's automation peer. ImportantMostRecent with one
    /// activity id lets a newer state replace an older one that is still waiting to be read.
    /// </summary>
    public static void Announce(Window owner, string text)
    {
        if (owner.Content is not UIElement content) return;
        var peer = FrameworkElementAutomationPeer.FromElement(content)
            ?? FrameworkElementAutomationPeer.CreatePeerForElement(content);
        peer?.RaiseNotificationEvent(AutomationNotificationKind.Other,
            AutomationNotificationProcessing.ImportantMostRecent, text, "Zalvavio.Unlock");
    }
}
