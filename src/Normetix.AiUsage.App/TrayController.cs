/*
 * Puts the app in the Windows notification area through a WinForms NotifyIcon with a right-to-left
 * context menu whose items call actions supplied by the owner. The owner pushes pause and
 * processing state through Update, which rewrites the pause item and the tooltip, and raises
 * balloon messages through Notify. Dispose hides and releases the icon, the menu and the loaded
 * icon image, and after that Update and Notify do nothing.
 */
using System.Drawing;
using System.Windows.Forms;
using Normetix.AiUsage.Core;

namespace Normetix.AiUsage.App;

public sealed class TrayController : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _pause;
    private readonly ContextMenuStrip _menu;
    private readonly Icon _trayIcon;
    /// <summary>
    /// Only Dispose sets this flag. Update, Notify and IsVisible check it, so calls after disposal
    /// are ignored.
    /// </summary>
    private bool _disposed;

    public bool IsVisible => !_disposed && _icon.Visible;

    public TrayController(Action show, Action togglePause, Action refresh, Action exit)
    {
        // Each label begins with U+200F, the right-to-left mark, to keep its text running right to
        // left.
        _menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
        _menu.Items.Add("\u200Fنمایش پنجره", null, (_, _) => show());
        _pause = new ToolStripMenuItem("\u200Fتوقف موقت پایش", null, (_, _) => togglePause());
        _menu.Items.Add(_pause);
        _menu.Items.Add("\u200Fتازه\u200Cسازی اکنون", null, (_, _) => refresh());
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("\u200Fخروج کامل", null, (_, _) => exit());
        _trayIcon = LoadIconResource("Normetix.AiUsage.App.Assets.Normetix-Ai_Usage-TrayBar.ico");
        _icon = new NotifyIcon
        {
            Icon = _trayIcon,
            Text = ProductInfo.Name + " " + ProductInfo.Version,
            ContextMenuStrip = _menu,
            Visible = true
        };
        // Double-clicking the icon and clicking a balloon both reopen the window through show.
        _icon.DoubleClick += (_, _) => show();
        _icon.BalloonTipClicked += (_, _) => show();
    }

    public void Update(bool paused, string status, bool processingStopped = false, bool processingWarning = false, bool overrideActive = false)
    {
        if (_disposed) return;
        _pause.Text = paused ? "\u200Fادامهٔ پایش" : "\u200Fتوقف موقت پایش";
        _pause.Checked = paused;
        _icon.Icon = _trayIcon;
        // The states take precedence in this order: stopped, then override, then warning. For
        // example, if processingStopped and overrideActive are both true, the stopped label is
        // shown.
        var state = processingStopped ? "پردازش متوقف" : overrideActive ? "لغو موقت توقف فعال" : processingWarning ? "نزدیک حد" : "پردازش ایمن";
        var text = ProductInfo.Name + " — " + status + " — " + state;
        // Tooltip text is cut to its first 63 characters to stay within the NotifyIcon length
        // limit. A 70-character text keeps characters 0 through 62.
        _icon.Text = text.Length <= 63 ? text : text[..63];
    }

    public void Notify(string title, string message)
    {
        if (_disposed) return;
        // The balloon is requested with a 6000 ms timeout, and clicking it calls show through the
        // handler set in the constructor.
        _icon.ShowBalloonTip(6000, title, message, ToolTipIcon.Info);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Hiding the icon before disposing it removes it from the tray right away.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
        _trayIcon.Dispose();
    }

    private static Icon LoadIconResource(string resourceName)
    {
        // A missing resource throws during construction instead of leaving a tray entry with no
        // image.
        using var stream = typeof(TrayController).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("Missing tray icon resource: " + resourceName);
        using var icon = new Icon(stream);
        // The clone outlives both the stream and the source icon, which are disposed when the
        // method returns.
        return (Icon)icon.Clone();
    }
}
