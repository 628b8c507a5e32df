/*
 * Bridges a WebView2 page and a SIP softphone. An injected script sends JSON messages, and
 * HandleWebMessage turns them into connect, call, answer, hangup and availability actions. SIP
 * events come back as calls to window.__soltaDorSip.onEvent. SipManager callbacks are marshalled
 * onto the dispatcher, so the manager reference, the established-call flag and the ringtone are
 * handled on the UI thread. Each sip-init replaces any previous manager.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Threading;
using SoltaDor.Sip;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SoltaDor.Services;

public sealed class SipBridgeService : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private SipManager? _sipManager;
    private Microsoft.Web.WebView2.Wpf.WebView2? _webView;
    /// <summary>
    /// Plays both the incoming ring and the outgoing dial tone.
    /// </summary>
    private readonly RingtonePlayer _ringtonePlayer = new();
    /// <summary>
    /// Set when a call is counted as connected. Only then does a later end of call post "ended", so
    /// a call that never connected posts no "ended".
    /// </summary>
    private bool _wasInEstablishedCall;
    private string? _currentExtension;
    /// <summary>
    /// Kept here as well as on the manager, so the page's last availability choice carries over to
    /// a manager created by a later sip-init.
    /// </summary>
    private bool _acceptIncomingCalls = true;

    public SipBridgeService(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    /// <summary>
    /// Until this is called, PostEventAsync silently drops every event.
    /// </summary>
    public void Attach(Microsoft.Web.WebView2.Wpf.WebView2 webView)
    {
        _webView = webView;
    }

    /// <summary>
    /// Registers the bridge script to run on each document the view creates. Throws if the asset is
    /// absent from the executable's folder.
    /// </summary>
    public async Task InjectBridgeScriptAsync(CoreWebView2 core)
    {
        var scriptPath = Path.Combine(AppContext.BaseDirectory, "Assets", "desktop-sip-bridge.js");
        if (!File.Exists(scriptPath))
        {
            throw new FileNotFoundException("No se encontró el script del puente SIP.", scriptPath);
        }

        var script = await File.ReadAllTextAsync(scriptPath);
        await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
    }

    /// <summary>
    /// Messages with no type or an unknown type are ignored. Any exception, including malformed
    /// JSON, reaches the page as registrationFailed.
    /// </summary>
    public void HandleWebMessage(string messageJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(messageJson);
            var root = doc.RootElement;

            if (!root.TryGetProperty("type", out var typeElement))
            {
                return;
            }

            var type = typeElement.GetString();

            switch (type)
            {
                case "sip-init":
                    if (root.TryGetProperty("config", out var configElement))
                    {
                        // A non-object config yields null, which Connect reports as missing
                        // configuration.
                        var config = SipConfigParser.ParseConfigJson(configElement);
                        Connect(config);
                    }
                    break;

                case "sip-call":
                    var number = root.TryGetProperty("number", out var numberElement)
                        ? numberElement.GetString() ?? string.Empty
                        : string.Empty;
                    MakeCall(number);
                    break;

                case "sip-answer":
                    AnswerCall();
                    break;

                case "sip-hangup":
                    Hangup();
                    break;

                case "sip-disconnect":
                    Disconnect();
                    break;

                case "sip-availability":
                    // Availability defaults to true. A missing property, true, or the string
                    // "true" in any case means available; false, null, numbers and other strings
                    // mean unavailable.
                    _acceptIncomingCalls = !root.TryGetProperty("available", out var availabilityElement)
                        || availabilityElement.ValueKind == JsonValueKind.True
                        || (availabilityElement.ValueKind == JsonValueKind.String
                            && bool.TryParse(availabilityElement.GetString(), out var availableParsed)
                            && availableParsed);
                    // An existing manager is updated at once; a manager created later gets the
                    // value in Connect.
                    if (_sipManager is not null)
                    {
                        _sipManager.AcceptIncomingCalls = _acceptIncomingCalls;
                    }
                    break;

                case "sip-reject-incoming":
                    _sipManager?.RejectIncomingCall();
                    break;
            }
        }
        catch (Exception ex)
        {
            _ = PostEventAsync("registrationFailed", new { message = ex.Message });
        }
    }

    private void Connect(SipAgentConfig? config)
    {
        if (!SipConfigParser.TryParse(config, out var credentials, out var error))
        {
            _ = PostEventAsync("registrationFailed", new { message = error });
            return;
        }

        // The previous manager is torn down first, so only one registration is live.
        DisconnectInternal();

        _currentExtension = credentials.Username;
        _sipManager = new SipManager(
            credentials.Username,
            credentials.Password,
            credentials.Proxy,
            credentials.Domain,
            new List<string> { "PCMA", "PCMU" })
        {
            AcceptIncomingCalls = _acceptIncomingCalls
        };

        // Every manager callback below runs through Invoke, so the SIP side waits until the UI
        // thread has handled it.
        _sipManager.OnRegistrationStateChanged += registered =>
        {
            _dispatcher.Invoke(() =>
            {
                if (registered)
                {
                    _ = PostEventAsync("registered", new { extension = _currentExtension });
                }
                else
                {
                    _ = PostEventAsync("unregistered", new { });
                }
            });
        };

        _sipManager.OnStatusMessage += message =>
        {
            _dispatcher.Invoke(() => HandleStatusMessage(message));
        };

        // Call outcomes such as "Destino ocupado (486)", "Llamada establecida" or "Llamada
        // finalizada" come as call log lines, which HandleStatusMessage reads as well.
        _sipManager.OnCallLog += message =>
        {
            _dispatcher.Invoke(() => HandleStatusMessage(message));
        };

        _sipManager.OnIncomingCall += info =>
        {
            _dispatcher.Invoke(() =>
            {
                // While unavailable, the call is rejected with no ring and no event to the page.
                if (!_acceptIncomingCalls)
                {
                    _sipManager?.RejectIncomingCall();
                    return;
                }

                _ringtonePlayer.PlayIncoming();
                _ = PostEventAsync("incoming", new
                {
                    callerNumber = info.CallerId,
                    callerName = info.DisplayName
                });
            });
        };

        _sipManager.OnIncomingCallCancelled += () =>
        {
            _dispatcher.Invoke(() =>
            {
                _ringtonePlayer.Stop();
                _wasInEstablishedCall = false;
                _ = PostEventAsync("incoming-cancelled", new { });
            });
        };

        _sipManager.OnOutgoingDialStarted += () =>
        {
            _dispatcher.Invoke(() =>
            {
                _ringtonePlayer.PlayOutgoing();
                _ = PostEventAsync("outgoing-dialing", new { });
            });
        };

        _sipManager.OnOutgoingDialEnded += () =>
        {
            _dispatcher.Invoke(() => _ringtonePlayer.Stop());
        };

        // A true state stops any tone but posts connected only once the manager is in a call and
        // no longer dialing out. A false state posts ended only after an established call.
        _sipManager.OnCallStateChanged += inCall =>
        {
            _dispatcher.Invoke(() =>
            {
                if (inCall)
                {
                    _ringtonePlayer.Stop();
                    if (_sipManager?.IsInCall == true && _sipManager.IsOutboundDialing == false)
                    {
                        _wasInEstablishedCall = true;
                        _ = PostEventAsync("connected", new { });
                    }
                }
                else if (_wasInEstablishedCall)
                {
                    _wasInEstablishedCall = false;
                    _ = PostEventAsync("ended", new { });
                }
            });
        };

        try
        {
            // Registration runs on a worker thread so a slow or blocking Connect does not freeze
            // the UI; its errors are posted back via the dispatcher. The task connects the manager
            // made here, and not at all once a later message has replaced or cleared it.
            var sipManager = _sipManager;
            _ = Task.Run(() =>
            {
                try
                {
                    if (ReferenceEquals(sipManager, _sipManager))
                    {
                        sipManager.Connect();
                    }
                }
                catch (Exception ex)
                {
                    _dispatcher.Invoke(() =>
                    {
                        _ = PostEventAsync("registrationFailed", new { message = ex.Message });
                    });
                }
            });
        }
        catch (Exception ex)
        {
            _ = PostEventAsync("registrationFailed", new { message = ex.Message });
        }
    }

    /// <summary>
    /// Maps manager text to page events by matching Spanish phrases, and ignores text that matches
    /// none of them. For example, "Marcando..." posts ringing, and "Conectado" (exact, any case)
    /// posts connected.
    /// </summary>
    private void HandleStatusMessage(string message)
    {
        if (message.Equals("Conectado", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Llamada establecida", StringComparison.OrdinalIgnoreCase)
            || message.Contains("contestada", StringComparison.OrdinalIgnoreCase))
        {
            _wasInEstablishedCall = true;
            _ = PostEventAsync("connected", new { });
        }
        else if (message.Contains("Timbrando", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Marcando", StringComparison.OrdinalIgnoreCase))
        {
            _ = PostEventAsync("ringing", new { });
        }
        else if (message.StartsWith("Error:", StringComparison.OrdinalIgnoreCase))
        {
            // An error seen while unregistered and with no call session counts as a registration
            // failure; otherwise it is a call failure.
            if (_sipManager is not null && !_sipManager.IsRegistered && !_sipManager.IsCallSessionActive)
            {
                _ = PostEventAsync("registrationFailed", new { message });
            }
            else
            {
                _ = PostEventAsync("failed", new { message });
            }
        }
        else if (message.StartsWith("Destino", StringComparison.OrdinalIgnoreCase)
            || message.StartsWith("Llamada finalizada", StringComparison.OrdinalIgnoreCase))
        {
            _ = PostEventAsync("failed", new { message });
        }
    }

    /// <summary>
    /// Refuses to dial unless registered. The page hears outgoing-dialing with the number before
    /// the manager dials, and a thrown error follows as failed.
    /// </summary>
    private void MakeCall(string number)
    {
        if (_sipManager is null || !_sipManager.IsRegistered)
        {
            _ = PostEventAsync("failed", new { message = "No estás registrado en el servidor SIP." });
            return;
        }

        _ = PostEventAsync("outgoing-dialing", new { number });

        try
        {
            _sipManager.MakeCall(number);
        }
        catch (Exception ex)
        {
            _ = PostEventAsync("failed", new { message = ex.Message });
        }
    }

    /// <summary>
    /// Posts connected and sets the flag before asking the manager to answer, so the later
    /// end-of-call state posts ended.
    /// </summary>
    private void AnswerCall()
    {
        _ringtonePlayer.Stop();
        _wasInEstablishedCall = true;
        _ = PostEventAsync("connected", new { });
        _sipManager?.AnswerIncomingCall();
    }

    private void Hangup()
    {
        _ringtonePlayer.Stop();
        _sipManager?.Hangup();
    }

    /// <summary>
    /// Unlike DisconnectInternal, also tells the page it is unregistered.
    /// </summary>
    private void Disconnect()
    {
        DisconnectInternal();
        _ = PostEventAsync("unregistered", new { });
    }

    /// <summary>
    /// Shared teardown for Connect, Disconnect and Dispose. Manager calls are skipped when there is
    /// none, and clearing the reference makes later commands see no connection.
    /// </summary>
    private void DisconnectInternal()
    {
        _ringtonePlayer.Stop();
        _wasInEstablishedCall = false;
        _sipManager?.Disconnect();
        _sipManager?.Dispose();
        _sipManager = null;
    }

    /// <summary>
    /// Type and payload are serialized to JSON and embedded as a literal argument. The
    /// window.__soltaDorSip guard keeps the script from running the handler when the page has not
    /// defined it. Callers discard the task, so delivery is fire-and-forget.
    /// </summary>
    private async Task PostEventAsync(string type, object payload)
    {
        if (_webView?.CoreWebView2 is null)
        {
            return;
        }

        var message = JsonSerializer.Serialize(new
        {
            type,
            payload
        });

        var script = "window.__soltaDorSip && window.__soltaDorSip.onEvent(" + message + ");";
        await _webView.CoreWebView2.ExecuteScriptAsync(script);
    }

    /// <summary>
    /// Disconnects before freeing the player, because the teardown still calls Stop on it.
    /// </summary>
    public void Dispose()
    {
        DisconnectInternal();
        _ringtonePlayer.Dispose();
    }
}
