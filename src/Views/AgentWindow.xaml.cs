/*
 * Hosts the chosen tenant's agent web panel in a WebView2 control that uses a per-instance user
 * data folder. String web messages from the tenant's own origin are relayed to a SipBridgeService,
 * which is attached in the constructor and disposed when the window closes. Navigation events
 * drive the loading overlay and status text, popups load in the same view, and microphone, camera
 * and notification requests are granted only to the tenant origin. To switch instances, the window
 * raises AllowTrayClose, opens a new selection window and closes itself.
 */
using System.Windows;
using Microsoft.Web.WebView2.Core;
using SoltaDor.Services;

namespace SoltaDor.Views;

public partial class AgentWindow : Window, ITrayClosable
{
    private readonly Models.TenantInstance _tenant;
    private readonly AppSettingsStore _settingsStore;
    private readonly SipBridgeService _sipBridge;

    public bool AllowTrayClose { get; set; }

    public AgentWindow(Models.TenantInstance tenant, AppSettingsStore settingsStore)
    {
        _tenant = tenant;
        _settingsStore = settingsStore;
        _sipBridge = new SipBridgeService(Dispatcher);

        InitializeComponent();

        Title = $"SoltaDor - Agente ({tenant.InstanceName})";
        InstanceLabel.Text = $"{tenant.Host} · ambiente {tenant.InstanceName}";
        StatusText.Text = $"Conectando a {tenant.AgentUrl}";

        // Attached before the WebView2 core exists; the bridge script is injected later, in
        // InitializeWebViewAsync.
        _sipBridge.Attach(AgentWebView);

        Closed += AgentWindow_Closed;
        Loaded += AgentWindow_Loaded;
    }

    /// <summary>
    /// async void because this is an event handler; InitializeWebViewAsync catches its own
    /// exceptions, so none escape from here.
    /// </summary>
    private async void AgentWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await InitializeWebViewAsync();
    }

    private async Task InitializeWebViewAsync()
    {
        try
        {
            // A separate data folder per instance keeps each instance's browser cookies and
            // storage apart.
            var userDataFolder = _settingsStore.GetUserDataFolder(_tenant.InstanceName);

            var environment = await CoreWebView2Environment.CreateAsync(
                userDataFolder: userDataFolder);

            await AgentWebView.EnsureCoreWebView2Async(environment);

            var core = AgentWebView.CoreWebView2;
            core.Settings.AreDefaultScriptDialogsEnabled = true;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsZoomControlEnabled = true;

            // The script is injected and the handlers are attached before Navigate, so they are
            // all in place when the first page starts loading.
            await _sipBridge.InjectBridgeScriptAsync(core);

            core.WebMessageReceived += Core_WebMessageReceived;
            core.NewWindowRequested += Core_NewWindowRequested;
            core.NavigationStarting += Core_NavigationStarting;
            core.NavigationCompleted += Core_NavigationCompleted;
            core.ProcessFailed += Core_ProcessFailed;
            core.PermissionRequested += Core_PermissionRequested;

            core.Navigate(_tenant.AgentUrl);
        }
        catch (Exception ex)
        {
            // Any failure during environment creation, core setup or injection lands here. The
            // overlay is hidden and the user is told to install the WebView2 runtime.
            LoadingOverlay.Visibility = Visibility.Collapsed;
            StatusText.Text = "Error al inicializar el navegador embebido.";
            MessageBox.Show(
                $"No se pudo iniciar WebView2.\n\n{ex.Message}\n\nInstala el runtime de WebView2 si no lo tienes.",
                "SoltaDor",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void Core_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var message = e.TryGetWebMessageAsString();
        // Only non-blank string messages from a page on the tenant's origin reach the SIP bridge;
        // all others are dropped.
        if (!string.IsNullOrWhiteSpace(message) && IsTenantOrigin(e.Source))
        {
            _sipBridge.HandleWebMessage(message);
        }
    }

    private void Core_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Evitar múltiples popups internos; navegar en la misma ventana.
        e.Handled = true;
        // The popup is cancelled and its URI is loaded in this view, replacing the current page.
        AgentWebView.CoreWebView2?.Navigate(e.Uri);
    }

    private void Core_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        LoadingOverlay.Visibility = Visibility.Visible;
        StatusText.Text = $"Navegando: {e.Uri}";
    }

    private void Core_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // The overlay is hidden on both outcomes; a failed load also shows a warning dialog.
        LoadingOverlay.Visibility = Visibility.Collapsed;

        if (e.IsSuccess)
        {
            StatusText.Text = $"Conectado a {_tenant.Host} · Softphone nativo activo";
        }
        else
        {
            StatusText.Text = "No se pudo cargar el panel de agente.";
            MessageBox.Show(
                $"Error al cargar {_tenant.AgentUrl}.\n\nComprueba tu conexión o cambia de instancia.",
                "SoltaDor",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void Core_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        StatusText.Text = "El navegador embebido dejó de responder.";
    }

    private void Core_PermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        // Grants only these three kinds and only to the tenant origin; every other request keeps
        // WebView2's default handling.
        if (IsTenantOrigin(e.Uri) && e.PermissionKind is CoreWebView2PermissionKind.Microphone
            or CoreWebView2PermissionKind.Camera
            or CoreWebView2PermissionKind.Notifications)
        {
            e.State = CoreWebView2PermissionState.Allow;
        }
    }

    /// <summary>
    /// Only pages of the chosen tenant's own origin may drive the softphone or get device access.
    /// </summary>
    private bool IsTenantOrigin(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
        && string.Equals(parsed.GetLeftPart(UriPartial.Authority), new Uri(_tenant.BaseUrl).GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);

    private void ReloadButton_Click(object sender, RoutedEventArgs e)
    {
        AgentWebView.Reload();
    }

    private void ChangeInstanceButton_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Volverás a la pantalla de selección de instancia. La sesión actual permanecerá guardada para esta instancia.",
            "Cambiar instancia",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // The flag is raised and the new selection window is registered and shown before this
        // window closes.
        AllowTrayClose = true;
        var window = new InstanceSelectionWindow();
        TrayIconService.Instance.RegisterWindow(window);
        window.Show();
        Close();
    }

    private void AgentWindow_Closed(object? sender, EventArgs e)
    {
        // Disposing the bridge here ties its lifetime to this window.
        _sipBridge.Dispose();
    }
}
