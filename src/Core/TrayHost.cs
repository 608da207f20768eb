using System.Windows;
using Forms = System.Windows.Forms;

namespace FiniteSuite.Core;

/// <summary>
/// Puts an app's window in the notification area: a tray icon with the app's name that brings
/// the window back, and an Exit item that closes it.
/// </summary>
public static class TrayHost
{
    /// <summary>
    /// The icon lives as long as the window; viewModel is accepted for the suite's callers and not
    /// read here.
    /// </summary>
    public static void Attach(Window window, AppDescriptor app, object viewModel)
    {
        var menu = new Forms.ContextMenuStrip();
        var icon = new Forms.NotifyIcon
        {
            Text = app.Name,
            Icon = System.Drawing.SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true,
        };
        void Show()
        {
            window.Show();
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
        }
        menu.Items.Add("Open", null, (_, _) => Show());
        menu.Items.Add("Exit", null, (_, _) => window.Close());
        icon.DoubleClick += (_, _) => Show();
        window.Closed += (_, _) =>
        {
            icon.Visible = false;
            icon.Dispose();
            menu.Dispose();
        };
    }
}
