using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Zalvavio;

/// <summary>
/// The global hotkey that captures the screen. The window is subclassed once so that WM_HOTKEY
/// reaches us; registering and unregistering the key itself can then follow the setting.
/// </summary>
internal static partial class ScreenCapture
{
    public const string Shortcut = "Ctrl+Alt+B";

    const int HotKeyId = 17224;
    const int WmHotKey = 0x0312;
    const uint ModAlt = 0x0001;
    const uint ModControl = 0x0002;
    const uint ModNoRepeat = 0x4000;

    // Held in a field so the delegate handed to native code is not collected.
    static SubclassProc? hook;
    static bool registered;
    static int round;

    public static Func<Task<bool>>? Ready;
    public static Func<byte[], Task>? Deliver;

    delegate nint SubclassProc(nint window, uint message, nint w, nint l, nint id, nint data);

    [DllImport("comctl32.dll")]
    static extern bool SetWindowSubclass(nint window, SubclassProc proc, nint id, nint data);

    [DllImport("comctl32.dll")]
    static extern nint DefSubclassProc(nint window, uint message, nint w, nint l);

    [DllImport("user32.dll")]
    static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    static extern bool UnregisterHotKey(nint window, int id);

    [DllImport("user32.dll")]
    static extern uint GetClipboardSequenceNumber();

    /// <summary>Turn the hotkey on or off. Returns false when it could not be registered.</summary>
    public static bool Apply(nint window, bool on)
    {
        // The window is subclassed only on the first call. Later calls only move the hotkey
        // registration, so they are expected to pass the same window.
        if (hook == null)
        {
            hook = (w, message, wp, lp, _, _) =>
            {
                if (message == WmHotKey && wp == HotKeyId)
                    _ = Capture();
                // Every message, the hotkey included, still goes on to the default handling.
                return DefSubclassProc(w, message, wp, lp);
            };
            SetWindowSubclass(window, hook, 1, 0);
        }
        // Any earlier registration is dropped first, so calling Apply twice with on set does not
        // clash with its own earlier registration.
        if (registered)
        {
            UnregisterHotKey(window, HotKeyId);
            registered = false;
        }
        if (on)
            registered = RegisterHotKey(window, HotKeyId, ModControl | ModAlt | ModNoRepeat, 'B');
        // Turning the key off always reports success.
        return !on || registered;
    }

    /// <summary>
    /// Start the system's screen clip, wait for the clip to reach the clipboard and hand it on as
    /// PNG. A newer capture takes over from one still waiting.
    /// </summary>
    public static async Task Capture()
    {
        if (Ready is null || !await Ready()) return;
        int mine = ++round;
        uint before = GetClipboardSequenceNumber();
        await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-screenclip:"));
        // The clip is given two minutes; cancelling it leaves the clipboard as it was.
        for (int i = 0; i < 600 && GetClipboardSequenceNumber() == before; i++)
        {
            await Task.Delay(200);
            if (mine != round) return;
        }
        var content = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
        if (mine != round || GetClipboardSequenceNumber() == before
            || !content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Bitmap)) return;
        if (Deliver is not null) await Deliver(await AttachmentsEditor.Png(content));
    }

    public static void Release(nint window)
    {
        if (registered)
        {
            UnregisterHotKey(window, HotKeyId);
            registered = false;
        }
    }
}
