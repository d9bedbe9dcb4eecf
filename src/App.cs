/*
 * Starts the WinUI 3 app. The constructor applies the saved theme and hooks unhandled exceptions,
 * which always go to the crash log and, once a window exists, to that window. OnLaunched merges
 * the control resources, fills the shared Ui state from settings and accessibility, loads strings
 * and opens the main window. XAML type lookups are passed on to the control metadata provider.
 */
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using GridLength = Microsoft.UI.Xaml.GridLength;
using GridUnitType = Microsoft.UI.Xaml.GridUnitType;
using Brush = Microsoft.UI.Xaml.Media.Brush;
using SolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
using Colors = Microsoft.UI.Colors;
using Application = Microsoft.UI.Xaml.Application;
using LaunchActivatedEventArgs = Microsoft.UI.Xaml.LaunchActivatedEventArgs;
using FrameworkElement = Microsoft.UI.Xaml.FrameworkElement;
using DataTemplate = Microsoft.UI.Xaml.DataTemplate;
using NavigationViewPaneDisplayMode = Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode;
using StackPanel = Microsoft.UI.Xaml.Controls.StackPanel;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Controls;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.XamlTypeInfo;
namespace Zalvavio;

using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Windows.Foundation;
using Windows.UI.StartScreen;
using Windows.UI.ViewManagement;
using WinRT.Interop;
using Windows.Storage.Pickers;
using Application = Microsoft.UI.Xaml.Application;
using Image = Microsoft.UI.Xaml.Controls.Image;

/// <summary>Zalvavio desktop (Windows 11, WinUI 3) — entry point.</summary>
[global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IApplicationOverrides")]
public sealed class App : Application, IXamlMetadataProvider
{
    /// <summary>
    /// Null until OnLaunched runs, so exceptions raised before then are only logged and stay
    /// unhandled.
    /// </summary>
    private MainWindow? window;

    // Last-resort crash log in the user's profile.
    public static void LogFailure(string where, Exception e)
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Zalvavio", "crash.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Caps growth by starting over: a 250,000-byte log is deleted and the new entry
            // becomes its only content.
            if (File.Exists(path) && new FileInfo(path).Length > 200_000) File.Delete(path);
            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {typeof(App).Assembly.GetName().Version} {where}\n{e}\n\n");
        }
        catch { }
    }
    public App()
    {
        // Any value other than "light" or "dark" leaves RequestedTheme unset, so the default theme
        // applies.
        switch (Settings.Theme)
        {
            case "light":
                RequestedTheme = ApplicationTheme.Light;
                break;
            case "dark":
                RequestedTheme = ApplicationTheme.Dark;
                break;
        }
        UnhandledException += (_, e) =>
        {
            LogFailure("unhandled: " + e.Message, e.Exception);
            try
            {
                if (window != null)
                {
                    window.Failed(e.Exception);
                    // Reached only if Failed returns normally; if it throws, the empty catch
                    // leaves the exception unhandled.
                    e.Handled = true;
                }
            }
            catch { }
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Merged before the window is built, so its controls can find their default styles.
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        Resources["ContentControlThemeFontFamily"] = Ui.Font;

        try
        {
            // If reading the accessibility setting throws, HighContrast keeps whatever value it
            // already had.
            Ui.HighContrast = new AccessibilitySettings().HighContrast;
        }
        catch { }
        // High contrast turns off the warm style even when the user chose it.
        Ui.Warm = Settings.Style == "warm" && !Ui.HighContrast;
        Ui.MotionSetting = Settings.Animations;
        L10n.Load(Settings.Language);
        // Changes the app resources before MainWindow is created, so the window is built with the
        // warm colours.
        if (Ui.Warm) Ui.UseWarmTheme(Resources);
        window = new MainWindow();
        window.Activate();
    }

    public IXamlType GetXamlType(Type type)
        => provider.GetXamlType(type);
    public IXamlType GetXamlType(string fullName)
        => provider.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions()
        => provider.GetXmlnsDefinitions();
    /// <summary>
    /// Created with the App and used by all three IXamlMetadataProvider members above.
    /// </summary>
    private readonly XamlControlsXamlMetaDataProvider provider = new();
}
