/*
 * Content dialog that takes its requested theme from Ui.Dark: dark when true, otherwise light.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Zalvavio;

#pragma warning disable WMC019   // ContentDialog uses DefaultStyleKey: there is no resource key to pass
sealed class Dialog : ContentDialog {
    /// <summary>
    /// Ui.Dark is read once, in the constructor; nothing here updates the theme of an existing
    /// dialog.
    /// </summary>
    public Dialog() => RequestedTheme = Ui.Dark ? ElementTheme.Dark : ElementTheme.Light;
}
#pragma warning restore WMC019
