/*
 * One shared instance owns the notification-area icon and decides whether a window may really
 * close. Initialize creates the icon and its menu once. RegisterWindow hooks Closing and
 * StateChanged so that closing or minimizing hides the window instead. ExitApplication sets
 * ForceShutdown, which makes both handlers stand aside, then closes every window and shuts the
 * application down.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using WpfApplication = System.Windows.Application;
using IoPath = System.IO.Path;

namespace SoltaDor.Services;

/// <summary>
/// Ícono en bandeja: cerrar la ventana minimiza a bandeja; doble clic restaura; salir desde menú.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    public static TrayIconService Instance { get; } = new();

    private NotifyIcon? _notifyIcon;
    private bool _disposed;

    /// <summary>
    /// Once set it stays true: the window handlers stop intercepting, and repeated exit requests
    /// return at once.
    /// </summary>
    public bool ForceShutdown { get; private set; }

    public void Initialize()
    {
        // Later calls are ignored, so a single icon and menu exist.
        if (_notifyIcon is not null)
        {
            return;
        }

        _notifyIcon = new NotifyIcon
        {
            Text = "SoltaDor",
            Icon = LoadTrayIcon(),
            Visible = true
        };

        _notifyIcon.DoubleClick += (_, _) => ShowMainWindow();

        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir SoltaDor", null, (_, _) => ShowMainWindow());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Salir", null, (_, _) => ExitApplication());

        _notifyIcon.ContextMenuStrip = menu;
    }

    public void RegisterWindow(Window window)
    {
        window.Closing += Window_Closing;
        window.StateChanged += Window_StateChanged;
    }

    public void UnregisterWindow(Window window)
    {
        window.Closing -= Window_Closing;
        window.StateChanged -= Window_StateChanged;
    }

    public void NotifyBackground(string message)
    {
        // Does nothing before Initialize or after Dispose; the balloon is asked to show for 2500
        // ms.
        _notifyIcon?.ShowBalloonTip(2500, "SoltaDor", message, ToolTipIcon.Info);
    }

    public void ExitApplication()
    {
        if (ForceShutdown)
        {
            return;
        }

        ForceShutdown = true;
        foreach (Window window in WpfApplication.Current.Windows)
        {
            // ITrayClosable windows are also flagged, although ForceShutdown already makes
            // Window_Closing let each close through.
            if (window is ITrayClosable closable)
            {
                closable.AllowTrayClose = true;
            }

            window.Close();
        }

        Dispose();
        WpfApplication.Current.Shutdown();
    }

    /// <summary>
    /// Unless the app is shutting down or the window allows it, the close is cancelled. The window
    /// is hidden with its state reset to Normal, and a balloon says the app keeps running.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (ForceShutdown)
        {
            return;
        }

        if (sender is ITrayClosable { AllowTrayClose: true })
        {
            return;
        }

        if (sender is not Window window)
        {
            return;
        }

        e.Cancel = true;
        window.Hide();
        window.WindowState = WindowState.Normal;
        NotifyBackground("La aplicación sigue ejecutándose en segundo plano. Haz doble clic en el icono para abrirla.");
    }

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        if (sender is not Window window || ForceShutdown)
        {
            return;
        }

        // Minimizing hides the window instead, and the state is reset so a later Show brings it
        // back at normal size.
        if (window.WindowState == WindowState.Minimized)
        {
            window.Hide();
            window.WindowState = WindowState.Normal;
        }
    }

    /// <summary>
    /// Prefers a visible window, otherwise the last one in the application's list. With no windows
    /// at all, a new InstanceSelectionWindow is opened.
    /// </summary>
    private void ShowMainWindow()
    {
        var window = WpfApplication.Current.Windows
            .OfType<Window>()
            .FirstOrDefault(w => w.IsVisible)
            ?? WpfApplication.Current.Windows.OfType<Window>().LastOrDefault();

        if (window is null)
        {
            new Views.InstanceSelectionWindow().Show();
            return;
        }

        window.Show();
        window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private static System.Drawing.Icon LoadTrayIcon()
    {
        var icoPath = IoPath.Combine(AppContext.BaseDirectory, "Assets", "icon-cymetor.ico");
        if (File.Exists(icoPath))
        {
            return new System.Drawing.Icon(icoPath);
        }

        // Used when the icon asset file is missing.
        return System.Drawing.SystemIcons.Application;
    }

    public void Dispose()
    {
        // Repeat calls return at once; after disposal the reference is cleared, so
        // NotifyBackground does nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_notifyIcon is null)
        {
            return;
        }

        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _notifyIcon = null;
    }
}
