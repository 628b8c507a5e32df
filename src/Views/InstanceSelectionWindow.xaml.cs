/*
 * Lets the user type or pick a recent instance, then resolves it with InstanceResolver and checks
 * that the tenant's config endpoint answers. After that it saves the input to the recent list,
 * opens an AgentWindow that shares the same settings store, and closes itself.
 */
using System.Windows;
using System.Windows.Controls;
using SoltaDor.Models;
using SoltaDor.Services;

namespace SoltaDor.Views;

public partial class InstanceSelectionWindow : Window, ITrayClosable
{
    public bool AllowTrayClose { get; set; }

    private readonly AppSettingsStore _settingsStore = new();

    public InstanceSelectionWindow()
    {
        InitializeComponent();
        LoadRecentInstances();
        InstanceInput.Focus();
        InstanceInput.SelectAll();
    }

    private void LoadRecentInstances()
    {
        var settings = _settingsStore.Load();
        if (!string.IsNullOrWhiteSpace(settings.LastInstanceInput))
        {
            InstanceInput.Text = settings.LastInstanceInput;
        }

        if (settings.RecentInstances.Count == 0)
        {
            return;
        }

        // The combo is shown only when recent entries exist; SelectedIndex -1 leaves nothing
        // chosen, so the restored last input is not overwritten.
        RecentInstancesCombo.ItemsSource = settings.RecentInstances;
        RecentInstancesCombo.Visibility = Visibility.Visible;
        RecentInstancesCombo.SelectedIndex = -1;
    }

    private void RecentInstancesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RecentInstancesCombo.SelectedItem is string value)
        {
            InstanceInput.Text = value;
        }
    }

    private async void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        // The button is disabled during the async check so a second click cannot start a parallel
        // attempt; the finally block re-enables it on every path.
        ContinueButton.IsEnabled = false;

        try
        {
            if (!InstanceResolver.TryResolve(InstanceInput.Text, out var tenant, out var error))
            {
                ShowError(error);
                return;
            }

            var reachable = await CheckInstanceReachableAsync(tenant);
            if (!reachable)
            {
                ShowError($"No se pudo conectar con {tenant.BaseUrl}. Verifica la instancia e intenta de nuevo.");
                return;
            }

            // Settings are saved only after the instance resolves and answers, so input that fails
            // never enters the recent list.
            SaveSettings(InstanceInput.Text.Trim(), tenant.InstanceName);

            AllowTrayClose = true;
            var window = new AgentWindow(tenant, _settingsStore);
            TrayIconService.Instance.RegisterWindow(window);
            window.Show();
            Close();
        }
        finally
        {
            ContinueButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Success means any 2xx answer from /api/tenant/config within 12 seconds; timeouts, network
    /// errors and other status codes all return false.
    /// </summary>
    private static async Task<bool> CheckInstanceReachableAsync(TenantInstance tenant)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            using var response = await client.GetAsync($"{tenant.BaseUrl}/api/tenant/config");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private void SaveSettings(string input, string instanceName)
    {
        var settings = _settingsStore.Load();
        settings.LastInstanceInput = input;

        // Removes any case-insensitive copy, puts the input first and keeps at most eight entries.
        // For example, entering the fourth entry again moves it to the top without a duplicate.
        settings.RecentInstances.RemoveAll(x =>
            string.Equals(x, input, StringComparison.OrdinalIgnoreCase));

        settings.RecentInstances.Insert(0, input);

        if (settings.RecentInstances.Count > 8)
        {
            settings.RecentInstances = settings.RecentInstances.Take(8).ToList();
        }

        _settingsStore.Save(settings);
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
