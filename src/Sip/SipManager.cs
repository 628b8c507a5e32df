/*
 * Runs a softphone over one raw UDP socket. It registers with a SIP server using digest
 * authentication and a refresh timer, places outbound calls with hand-built INVITE, CANCEL, PRACK,
 * ACK and BYE messages, answers or rejects incoming INVITEs, and plays call audio through an RTP
 * session fed by NAudio devices. Connect opens the socket, starts the receive loop and sends the
 * first REGISTER. Every datagram then goes through ListenForIncomingSipMessages, which sends
 * responses to HandleSIPResponse and requests to HandleIncomingSipRequest. Outbound call state is
 * spread over many fields that MakeCall resets and ClearOutboundCallState empties; incoming call
 * state is guarded by _incomingCallLock. The UI learns of every change only through the events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace SoltaDor.Sip
{
    public class SipManager : IDisposable
    {
        /// <summary>
        /// Created in Connect and handed to the SIPUserAgent, and shut down in Dispose; every
        /// message this class sends goes out through _udpListener instead.
        /// </summary>
        private SIPTransport? _sipTransport;
        /// <summary>
        /// Besides its hang-up handler, the user agent is used only as a precondition in MakeCall,
        /// as one input of IsInCall, and for the Hangup call in HangupAsync.
        /// </summary>
        private SIPUserAgent? _userAgent;
        private WaveInEvent? _waveIn;
        private WaveOutEvent? _waveOut;
        /// <summary>
        /// Playback buffer: the RTP session receives it in StartRtpMedia and _waveOut plays
        /// whatever is written into it.
        /// </summary>
        private BufferedWaveProvider? _waveProvider;
        private RtpAudioSession? _rtpSession;
        /// <summary>
        /// Set true only by a 2xx to a REGISTER whose Expires is not 0; MakeCall refuses to dial
        /// and the refresh timer does nothing while it is false.
        /// </summary>
        private bool _isRegistered;
        private bool _isMuted;
        private string _username;
        private string _password;
        private string _proxy;
        private string _domain;
        /// <summary>
        /// Request-URI of every REGISTER, built in Connect from the host alone;
        /// BuildRegisterRequest throws while it is null, so Connect must run before any
        /// registration.
        /// </summary>
        private SIPURI? _registerURI;
        private System.Threading.Timer? _registrationTimer;
        /// <summary>
        /// The REGISTER most recently sent; a 401/407 re-signs it, and a 2xx is read as an
        /// unregister confirmation when this request carried Expires 0.
        /// </summary>
        private SIPRequest? _lastRegisterRequest;
        /// <summary>
        /// Codec names matched without regard to case in BuildLocalSdp; SdpMediaInfo.NegotiateCodec
        /// also receives this list.
        /// </summary>
        private List<string> _enabledCodecs;
        /// <summary>
        /// The one socket for all SIP traffic; its local port goes into Via and Contact, so replies
        /// come back to the receive loop reading this same socket.
        /// </summary>
        private UdpClient? _udpListener;
        /// <summary>
        /// The INVITE of the current outbound call; each authenticated resend replaces it with a
        /// copy whose CSeq is one higher. ACK, BYE and PRACK are built from it.
        /// </summary>
        private SIPRequest? _lastInviteRequest;
        /// <summary>
        /// _lastNonce, _lastRealm and _lastQop hold the parameters of the last 401/407 challenge
        /// and are shared by REGISTER and INVITE authentication.
        /// </summary>
        private string? _lastNonce;
        private string? _lastRealm;
        private string? _lastQop;
        /// <summary>
        /// Number of authenticated INVITE resends for the current call; HandleInviteAuthChallenge
        /// ends the call when a challenge arrives after two.
        /// </summary>
        private int _inviteAuthAttempts;
        /// <summary>
        /// Set by any provisional response to the INVITE; HandleInviteAuthChallenge uses it to tell
        /// a retransmitted old challenge from a new one.
        /// </summary>
        private bool _inviteAuthCompleted;
        /// <summary>
        /// Set once the first final response is handled that is not in the immediate-failure list;
        /// IsOutboundDialing turns false from then on, and HangupAsync switches from CANCEL to BYE.
        /// </summary>
        private bool _inviteFinalResponseReceived;
        /// <summary>
        /// Call-ID of the outbound call in progress, null when none; IsOutboundDialing needs it
        /// non-empty.
        /// </summary>
        private string? _activeInviteCallId;
        /// <summary>
        /// Remote To tag taken from a 18x or final response; BYE, PRACK and the tagged CANCEL
        /// variants carry it.
        /// </summary>
        private string? _outboundRemoteToTag;
        private bool _isOutboundCallActive;
        /// <summary>
        /// Unlike _activeInviteCallId, ClearOutboundCallState keeps this, so late responses and
        /// BYEs of the last call still pass MatchesOutboundCallId after the session is torn down.
        /// </summary>
        private string? _lastOutboundCallId;
        /// <summary>
        /// Source of the latest response to the live INVITE; CANCEL and PRACK are also sent
        /// straight to it, not only to the proxy.
        /// </summary>
        private IPEndPoint? _outboundResponseEndpoint;
        /// <summary>
        /// PRACKs sent for the current INVITE, added to its CSeq. Example: INVITE CSeq 2 with two
        /// PRACKs gives PRACK CSeqs 3 and 4, and the BYE then takes 2 + 2 + 1 = 5.
        /// </summary>
        private int _outboundPrackCSeq;
        /// <summary>
        /// Volatile because HangupAsync runs on a worker thread while the receive loop reads it;
        /// while true, IsTerminatedOutboundCall treats the last Call-ID as ended even before it is
        /// in the set.
        /// </summary>
        private volatile bool _outboundHangupRequested;
        /// <summary>
        /// Call-IDs ended locally. Responses and BYEs for them are still ACKed or answered with 200
        /// instead of reviving the call; MakeCall empties it, and it is emptied when it grows past
        /// 10 entries.
        /// </summary>
        private readonly HashSet<string> _terminatedOutboundCallIds = new();
        /// <summary>
        /// Maps each ended Call-ID to its last INVITE, so a late 2xx or failure can be ACKed with
        /// that INVITE's URI, tags and CSeq.
        /// </summary>
        private readonly Dictionary<string, SIPRequest> _terminatedInviteRequests = new();
        /// <summary>
        /// INVITEs sent for the current call, at most one per CSeq.
        /// </summary>
        private readonly List<SIPRequest> _sentInviteRequests = new();
        /// <summary>
        /// Serialized text of each INVITE by CSeq; SendOutboundCancel derives a CANCEL from each
        /// text so that its Via and CSeq number copy that INVITE's.
        /// </summary>
        private readonly Dictionary<int, string> _sentInviteRawByCSeq = new();
        /// <summary>
        /// Reset to 1 by Register and raised by refresh, unregister and each authenticated resend;
        /// guarded by _registrationLock where it changes.
        /// </summary>
        private int _registerCSeq = 1;
        /// <summary>
        /// True after one authenticated REGISTER resend; a further challenge then counts as a
        /// failure, or is dropped while unregistering.
        /// </summary>
        private bool _hasRetriedRegisterAuth;
        private bool _isUnregistering;
        /// <summary>
        /// _incomingInviteRequest through _isIncomingCallActive describe the incoming call; read
        /// and written under _incomingCallLock except in a few direct reads.
        /// </summary>
        private SIPRequest? _incomingInviteRequest;
        private IPEndPoint? _incomingRemoteEndPoint;
        /// <summary>
        /// To tag carried by the first 180 Ringing; reused in the 200, 486 and 487 and as the From
        /// tag of a local BYE so all of them belong to one dialog.
        /// </summary>
        private string? _incomingToTag;
        /// <summary>
        /// SDP answer sent in the 200 OK, kept so a retransmitted INVITE gets the same answer
        /// again.
        /// </summary>
        private string? _incomingAnswerSdp;
        private bool _incomingCallAnswered;
        private bool _isIncomingCallActive;
        private readonly object _incomingCallLock = new();
        /// <summary>
        /// Public address found by STUN; null until that lookup ends, and it stays null if the
        /// lookup gives nothing. GetContactIPAddress prefers it.
        /// </summary>
        private string? _publicIp;
        /// <summary>
        /// Starts at 3600 and is replaced by the lifetime the registrar grants in each 2xx.
        /// </summary>
        private int _registrationExpiresSeconds = 3600;
        private readonly object _registrationLock = new();
        /// <summary>
        /// Starting point for RtpAudioSession.FindAvailablePort, overwritten with the port found,
        /// so the next call starts its search there.
        /// </summary>
        private int _localRtpPort = 5004;
        /// <summary>
        /// From tag shared by the first REGISTER, its authenticated resend and later refreshes;
        /// Register and Disconnect set it back to null so a new one is made.
        /// </summary>
        private string? _registerFromTag;
        /// <summary>
        /// A null device number means the system default device.
        /// </summary>
        private int? _microphoneDeviceNumber;
        private int? _speakerDeviceNumber;

        /// <summary>
        /// Raised from Task.Run work, the registration timer and the receive loop, so handlers run
        /// on thread-pool threads and not on the UI thread.
        /// </summary>
        public event Action<bool>? OnRegistrationStateChanged;
        public event Action<bool>? OnCallStateChanged;
        public event Action<string>? OnStatusMessage;
        public event Action<string>? OnCallLog;
        public event Action<IncomingCallInfo>? OnIncomingCall;
        public event Action? OnIncomingCallCancelled;
        public event Action? OnOutgoingDialStarted;
        public event Action? OnOutgoingDialEnded;

        /// <summary>Registrado en el servidor SIP.</summary>
        public bool IsRegistered => _isRegistered;

        /// <summary>En conversación (saliente confirmada o entrante contestada).</summary>
        public bool IsInCall =>
            _isIncomingCallActive || _isOutboundCallActive || (_userAgent?.IsCallActive ?? false);

        /// <summary>Marcando: INVITE enviado, esperando respuesta.</summary>
        public bool IsOutboundDialing =>
            !string.IsNullOrEmpty(_activeInviteCallId) &&
            !_inviteFinalResponseReceived &&
            !_isOutboundCallActive;

        /// <summary>Sesión activa (marcando, entrante o en llamada).</summary>
        public bool IsCallSessionActive =>
            IsOutboundDialing || HasPendingIncomingCall || IsInCall;

        /// <summary>
        /// True while an incoming INVITE is stored and not yet answered, that is, while the phone
        /// rings.
        /// </summary>
        public bool HasPendingIncomingCall
        {
            get
            {
                lock (_incomingCallLock)
                {
                    return _incomingInviteRequest != null && !_incomingCallAnswered;
                }
            }
        }

        /// <summary>
        /// Si es false, las llamadas entrantes se rechazan con 486.
        /// </summary>
        public bool AcceptIncomingCalls { get; set; } = true;

        /// <summary>
        /// Only stores the settings and logs the device choice; no socket or network work happens
        /// until Connect.
        /// </summary>
        public SipManager(
            string username,
            string password,
            string proxy,
            string domain,
            List<string>? enabledCodecs = null,
            int? microphoneDeviceNumber = null,
            int? speakerDeviceNumber = null)
        {
            _username = username;
            _password = password;
            _proxy = proxy;
            _domain = domain;
            // With no list given, PCMA and PCMU are both enabled.
            _enabledCodecs = enabledCodecs ?? new List<string> { "PCMA", "PCMU" };
            _microphoneDeviceNumber = microphoneDeviceNumber;
            _speakerDeviceNumber = speakerDeviceNumber;
            Console.WriteLine($"[SipManager] Códecs habilitados: {string.Join(", ", _enabledCodecs)}");

            if (_microphoneDeviceNumber.HasValue)
                Console.WriteLine($"[SipManager] Micrófono seleccionado: dispositivo {_microphoneDeviceNumber.Value}");
            else
                Console.WriteLine("[SipManager] Micrófono: dispositivo por defecto");

            if (_speakerDeviceNumber.HasValue)
                Console.WriteLine($"[SipManager] Altavoz seleccionado: dispositivo {_speakerDeviceNumber.Value}");
            else
                Console.WriteLine("[SipManager] Altavoz: dispositivo por defecto");
        }

        /// <summary>
        /// Steps run in order: transport, socket on a system-chosen port, receive loop, registrar
        /// URI, user agent, background STUN lookup, first REGISTER. Any exception is reported
        /// through OnStatusMessage and then rethrown.
        /// </summary>
        public void Connect()
        {
            Console.WriteLine("[Connect] Iniciando conexión SIP...");
            Console.WriteLine($"[Connect] Usuario: '{_username}', Proxy: '{_proxy}', Domain: '{_domain}'");

            try
            {
                Console.WriteLine("[Connect] Creando SIPTransport...");
                _sipTransport = new SIPTransport();

                Console.WriteLine("[Connect] Creando listener UDP...");
                // Port 0 lets the system choose the port, and the socket is bound to the
                // any-address, which is why GetLocalSipEndPoint has to find a real local address
                // some other way.
                _udpListener = new UdpClient(0);

                var localEp = _udpListener.Client.LocalEndPoint as IPEndPoint;
                if (localEp != null)
                {
                    Console.WriteLine($"[Connect] Listener UDP creado en puerto: {localEp.Port}");
                }

                // The loop starts before the first REGISTER is sent, so it is already reading when
                // the registrar answers.
                _ = Task.Run(async () => await ListenForIncomingSipMessages());

                // The registrar is the proxy when one is set and the domain otherwise; the AOR in
                // From/To still uses the domain.
                var proxyHost = SoltaDor.Services.SipConfigParser.NormalizeSipHost(!string.IsNullOrWhiteSpace(_proxy) ? _proxy : _domain);
                Console.WriteLine($"[Connect] Creando URI de registro. AOR: '{_username}@{_domain}', registrar: '{proxyHost}'");
                // No user part, so REGISTER goes to a Request-URI holding the host alone.
                _registerURI = new SIPURI(null, proxyHost, null, SIPSchemesEnum.sip);
                Console.WriteLine($"[Connect] URI de registro creado: {_registerURI}");

                Console.WriteLine("[Connect] Creando SIPUserAgent...");
                _userAgent = new SIPUserAgent(_sipTransport, null, false);
                Console.WriteLine("[Connect] SIPUserAgent creado exitosamente");

                _userAgent.OnCallHungup += (dialogue) =>
                {
                    var logMsg = "Llamada colgada";
                    Console.WriteLine($"[OnCallHungup] {logMsg}");
                    OnCallLog?.Invoke(logMsg);
                    OnOutgoingDialEnded?.Invoke();
                    OnCallStateChanged?.Invoke(false);
                    StopAudio();
                };

                // The lookup runs alongside the first REGISTER, which may still carry the local
                // address; each later message reads _publicIp again when it is built and picks up
                // the public address once it is known.
                _ = Task.Run(async () =>
                {
                    _publicIp = await StunClient.DiscoverPublicIpAsync(3000);
                    if (string.IsNullOrWhiteSpace(_publicIp))
                        Console.WriteLine("[Connect] STUN no disponible; se usará IP local en Contact/Via");
                });

                Console.WriteLine("[Connect] Iniciando registro...");
                Register();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Connect] EXCEPCIÓN: {ex.Message}");
                Console.WriteLine($"[Connect] StackTrace: {ex.StackTrace}");
                OnStatusMessage?.Invoke($"Error al conectar: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Resets the registration counters, sends one REGISTER on a worker thread and returns at
        /// once; the result comes back later through HandleRegisterResponse. A failure to build or
        /// send marks the client unregistered.
        /// </summary>
        private void Register()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    lock (_registrationLock)
                    {
                        _hasRetriedRegisterAuth = false;
                        _registerCSeq = 1;
                        _registerFromTag = null;
                    }
                    OnStatusMessage?.Invoke("Enviando registro SIP...");

                    var registerRequest = BuildRegisterRequest(_registrationExpiresSeconds);
                    _lastRegisterRequest = registerRequest;

                    Console.WriteLine("[Register] Enviando REGISTER inicial...");
                    await SendSipRequest(registerRequest);
                }
                catch (Exception ex)
                {
                    OnStatusMessage?.Invoke($"Error: {ex.Message}");
                    Console.WriteLine($"[Register] Error: {ex.Message}");
                    _isRegistered = false;
                    OnRegistrationStateChanged?.Invoke(false);
                }
            });
        }

        /// <summary>
        /// From and To both carry the AOR user@domain; only From has a tag. CSeq comes from
        /// _registerCSeq, and Contact comes from BuildContactURI. Passing 0 for expiresSeconds
        /// builds the unregister request sent by Disconnect.
        /// </summary>
        private SIPRequest BuildRegisterRequest(int expiresSeconds)
        {
            if (_registerURI == null)
                throw new InvalidOperationException("URI de registro no configurado.");

            var fromURI = new SIPURI(_username, _domain, null, SIPSchemesEnum.sip);
            var toURI = new SIPURI(_username, _domain, null, SIPSchemesEnum.sip);
            // The tag is made once and reused, so the initial REGISTER, its authenticated resend
            // and later refreshes all carry the same From tag.
            _registerFromTag ??= CallProperties.CreateNewTag();
            var fromHeader = new SIPFromHeader(null, fromURI, _registerFromTag);
            var toHeader = new SIPToHeader(null, toURI, null);

            var registerRequest = SIPRequest.GetRequest(
                SIPMethodsEnum.REGISTER,
                _registerURI,
                toHeader,
                fromHeader);

            registerRequest.Header.CallId = registerRequest.Header.CallId ?? CallProperties.CreateNewCallId();
            registerRequest.Header.CSeq = _registerCSeq;
            registerRequest.Header.MaxForwards = 70;
            registerRequest.Header.UserAgent = "SoltaDor/1.0";
            // Sends REGISTER without an Allow header; ApplyRegisterLocalBinding clears it again
            // right before sending.
            registerRequest.Header.Allow = null!;

            var contactURI = BuildContactURI();
            var contactInfo = new SIPUserField(null, contactURI, null);
            registerRequest.Header.Contact = new List<SIPContactHeader> { new SIPContactHeader(contactInfo) };
            registerRequest.Header.Expires = expiresSeconds;

            return registerRequest;
        }

        /// <summary>
        /// Example: user 1001, contact host H, socket port 50000 gives "sip:1001@H:50000", with
        /// ";transport=udp" added for INVITE and for the 200 OK to an incoming call.
        /// </summary>
        private SIPURI BuildContactURI(bool includeTransport = false)
        {
            var local = GetLocalSipEndPoint();
            var host = GetContactIPAddress(local.Address);
            var uriValue = includeTransport
                ? $"sip:{_username}@{host}:{local.Port};transport=udp"
                : $"sip:{_username}@{host}:{local.Port}";
            var uri = SIPURI.ParseSIPURI(uriValue);
            Console.WriteLine($"[Register] Contact URI: {uri}");
            return uri;
        }

        /// <summary>
        /// Uses the socket's own endpoint when it names a real address. Otherwise it pairs the
        /// address from GetLocalIPAddress with the socket's port, or with 5060 when there is no
        /// socket.
        /// </summary>
        private IPEndPoint GetLocalSipEndPoint()
        {
            if (_udpListener?.Client.LocalEndPoint is IPEndPoint localEp &&
                !IPAddress.Any.Equals(localEp.Address) &&
                !IPAddress.Loopback.Equals(localEp.Address))
            {
                return localEp;
            }

            var localIp = IPAddress.Parse(GetLocalIPAddress());
            var port = (_udpListener?.Client.LocalEndPoint as IPEndPoint)?.Port ?? 5060;
            return new IPEndPoint(localIp, port);
        }

        /// <summary>
        /// Contact/Via visibles desde internet: priorizar IP pública (STUN) sobre 10.x / 192.168.x.
        /// </summary>
        private string GetContactIPAddress(IPAddress localAddress)
        {
            if (!string.IsNullOrWhiteSpace(_publicIp))
                return _publicIp;

            // Only a log line; a private address is still returned when STUN has not answered.
            if (IsPrivateAddress(localAddress))
                Console.WriteLine($"[SIP] IP local privada ({localAddress}); Contact usará IP local hasta que STUN responda");

            return localAddress.ToString();
        }

        /// <summary>
        /// Covers the IPv4 private blocks 10/8, 172.16/12 and 192.168/16; any IPv6 address counts
        /// as not private. Example: a second octet of 20 after 172 is private, 32 is not.
        /// </summary>
        private static bool IsPrivateAddress(IPAddress address)
        {
            if (address.AddressFamily != AddressFamily.InterNetwork)
                return false;

            var bytes = address.GetAddressBytes();
            return bytes[0] == 10
                || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                || (bytes[0] == 192 && bytes[1] == 168);
        }

        /// <summary>
        /// Called by SendSipRequest just before serializing. REGISTER and INVITE get their Via and
        /// Contact rewritten unconditionally. Any other request, such as ACK or BYE, gets its Via
        /// changed only when it names an unspecified address, and gets its Contact replaced when it
        /// has one.
        /// </summary>
        private void ApplyLocalBindingToRequest(SIPRequest request)
        {
            if (request.Method == SIPMethodsEnum.REGISTER)
            {
                ApplyRegisterLocalBinding(request);
                return;
            }

            if (request.Method == SIPMethodsEnum.INVITE)
            {
                ApplyInviteLocalBinding(request);
                return;
            }

            var local = GetLocalSipEndPoint();
            var contactIp = GetContactIPAddress(local.Address);

            var topVia = request.Header.Vias?.TopViaHeader;
            if (topVia != null)
            {
                var viaAddress = topVia.ContactAddress;
                // The three prefixes cover the IPv4 any-address, the IPv6 any-address and the
                // literal form of the IPv4 one.
                if (viaAddress.StartsWith(IPAddress.Any.ToString(), StringComparison.Ordinal) ||
                    viaAddress.StartsWith(IPAddress.IPv6Any.ToString(), StringComparison.Ordinal) ||
                    viaAddress.StartsWith("0.0.0.0", StringComparison.Ordinal))
                {
                    topVia.Host = contactIp;
                    topVia.Port = local.Port;
                }
            }

            if (request.Header.Contact?.Count > 0)
            {
                request.Header.Contact[0].ContactURI =
                    SIPURI.ParseSIPURI($"sip:{_username}@{contactIp}:{local.Port};transport=udp");
            }
        }

        /// <summary>
        /// Puts the contact address and the socket port into the top Via, drops its rport
        /// parameter, and sets the first Contact to the same address with transport=udp.
        /// </summary>
        private void ApplyInviteLocalBinding(SIPRequest request)
        {
            var local = GetLocalSipEndPoint();
            var contactIp = GetContactIPAddress(local.Address);

            var topVia = request.Header.Vias?.TopViaHeader;
            if (topVia != null)
            {
                topVia.Host = contactIp;
                topVia.Port = local.Port;
                topVia.ViaParameters.Remove("rport");
            }

            if (request.Header.Contact?.Count > 0)
            {
                request.Header.Contact[0].ContactURI =
                    SIPURI.ParseSIPURI($"sip:{_username}@{contactIp}:{local.Port};transport=udp");
            }
        }

        /// <summary>
        /// Same Via rewrite as for INVITE, but the Contact has no transport parameter, matching
        /// what BuildRegisterRequest builds by default.
        /// </summary>
        private void ApplyRegisterLocalBinding(SIPRequest request)
        {
            var local = GetLocalSipEndPoint();
            var contactIp = GetContactIPAddress(local.Address);

            request.Header.Allow = null!;

            var topVia = request.Header.Vias?.TopViaHeader;
            if (topVia != null)
            {
                topVia.Host = contactIp;
                topVia.Port = local.Port;
                topVia.ViaParameters.Remove("rport");
            }

            if (request.Header.Contact?.Count > 0)
            {
                request.Header.Contact[0].ContactURI =
                    SIPURI.ParseSIPURI($"sip:{_username}@{contactIp}:{local.Port}");
            }
        }

        /// <summary>
        /// Tries three sources in turn: the interface the system would route to the SIP server
        /// through, then a public IPv4 address from the host's own DNS entry, then the loopback
        /// text.
        /// </summary>
        private string GetLocalIPAddress()
        {
            try
            {
                using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP);
                var targetHost = SoltaDor.Services.SipConfigParser.NormalizeSipHost(
                    !string.IsNullOrWhiteSpace(_proxy) ? _proxy : _domain);

                if (string.IsNullOrWhiteSpace(targetHost))
                    throw new InvalidOperationException("No hay servidor SIP para detectar IP local.");

                // Connecting a UDP socket sends nothing; it only makes the system pick the
                // outgoing interface, whose address is then read from LocalEndPoint.
                socket.Connect(targetHost, 5060);

                if (socket.LocalEndPoint is IPEndPoint localEndpoint &&
                    !IPAddress.Any.Equals(localEndpoint.Address) &&
                    !IPAddress.Loopback.Equals(localEndpoint.Address))
                {
                    return localEndpoint.Address.ToString();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GetLocalIPAddress] Fallback por error: {ex.Message}");
            }

            try
            {
                var hostEntry = Dns.GetHostEntry(Dns.GetHostName());
                // Only non-private addresses are taken here, so on a host with nothing but private
                // addresses this step finds nothing and the method ends at the loopback value.
                var ipv4 = hostEntry.AddressList
                    .FirstOrDefault(ip =>
                        ip.AddressFamily == AddressFamily.InterNetwork &&
                        !IsPrivateAddress(ip));

                if (ipv4 != null)
                    return ipv4.ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GetLocalIPAddress] Fallback DNS por error: {ex.Message}");
            }

            return "127.0.0.1";
        }

        /// <summary>
        /// Replaces any pending timer with a one-shot timer at 80% of the granted lifetime, never
        /// sooner than 60 s. Example: 3600 gives 2880 s; 60 gives 48 s, which is raised to 60. Each
        /// 2xx reply schedules the next refresh, so the timers chain.
        /// </summary>
        private void ScheduleRegistrationRefresh()
        {
            _registrationTimer?.Dispose();

            var refreshSeconds = Math.Max(60, (int)(_registrationExpiresSeconds * 0.8));
            Console.WriteLine($"[Register] Programando renovación en {refreshSeconds} segundos");

            _registrationTimer = new System.Threading.Timer(
                _ =>
                {
                    // A timer that fires after Disconnect or a failed registration does nothing.
                    if (!_isRegistered)
                        return;

                    Console.WriteLine("[Register] Renovando registro SIP...");
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            lock (_registrationLock)
                            {
                                _hasRetriedRegisterAuth = false;
                                // A refresh keeps the From tag but must raise CSeq above the last
                                // REGISTER sent, authenticated resends included.
                                _registerCSeq++;
                            }

                            var refreshRequest = BuildRegisterRequest(_registrationExpiresSeconds);
                            _lastRegisterRequest = refreshRequest;
                            await SendSipRequest(refreshRequest);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[Register] Error al renovar: {ex.Message}");
                        }
                    });
                },
                null,
                TimeSpan.FromSeconds(refreshSeconds),
                Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Deja solo dígitos, '*' y '#' del número marcado.
        /// </summary>
        private static string SanitizeDestination(string destination)
        {
            // Example: "+1 (555) 010-99#" becomes "155501099#"; null, blank, or text with no
            // allowed characters gives an empty string, which MakeCall rejects.
            if (string.IsNullOrWhiteSpace(destination))
                return string.Empty;

            var chars = new StringBuilder();
            var dest = destination.Trim();
            for (var i = 0; i < dest.Length; i++)
            {
                var c = dest[i];
                if (char.IsDigit(c) || c == '*' || c == '#')
                    chars.Append(c);
            }

            return chars.ToString();
        }

        /// <summary>
        /// async void, so every failure is caught and reported inside. The method builds and sends
        /// the INVITE and then returns; ringing, answer and failure arrive later through
        /// HandleInviteResponse.
        /// </summary>
        public async void MakeCall(string destination)
        {
            var rawDestination = destination;
            destination = SanitizeDestination(destination);

            Console.WriteLine($"[MakeCall] Iniciando llamada. Destino: '{rawDestination}' -> '{destination}'");
            Console.WriteLine($"[MakeCall] Estado registro: {_isRegistered}, UserAgent: {(_userAgent != null ? "OK" : "NULL")}");

            if (!_isRegistered || _userAgent == null)
            {
                var errorMsg = $"No está registrado en el servidor SIP. Registrado: {_isRegistered}, UserAgent: {(_userAgent != null ? "OK" : "NULL")}";
                Console.WriteLine($"[MakeCall] ERROR: {errorMsg}");
                OnStatusMessage?.Invoke(errorMsg);
                return;
            }

            try
            {
                Console.WriteLine($"[MakeCall] Preparando llamada a: '{destination}'");
                Console.WriteLine($"[MakeCall] Domain: '{_domain}'");
                Console.WriteLine($"[MakeCall] Proxy: '{_proxy}'");

                if (string.IsNullOrWhiteSpace(destination))
                {
                    var msg = "El número de destino está vacío o tiene caracteres inválidos";
                    Console.WriteLine($"[MakeCall] ERROR: {msg}");
                    OnStatusMessage?.Invoke(msg);
                    OnCallLog?.Invoke(msg);
                    return;
                }

                if (rawDestination != destination)
                    OnCallLog?.Invoke($"Número normalizado: {destination}");

                OnCallLog?.Invoke($"Llamando a {destination}...");

                Console.WriteLine($"[MakeCall] Inicializando audio...");
                OnCallLog?.Invoke("Inicializando audio...");
                InitializeAudio();

                // The target host prefers the domain, the reverse of the registrar, which prefers
                // the proxy.
                var destinationHost = !string.IsNullOrWhiteSpace(_domain) ? _domain : _proxy;
                var destinationURI = new SIPURI(destination, destinationHost, null, SIPSchemesEnum.sip);
                Console.WriteLine($"[MakeCall] URI destino: {destinationURI}");
                OnCallLog?.Invoke($"URI SIP creado: {destinationURI}");

                var fromURI = new SIPURI(_username, _domain, null, SIPSchemesEnum.sip);
                Console.WriteLine($"[MakeCall] From URI: {fromURI}");

                Console.WriteLine($"[MakeCall] Construyendo mensaje INVITE...");
                // The display name is the username, and each call gets a new From tag and, below,
                // a new Call-ID.
                var fromHeader = new SIPFromHeader(_username, fromURI, CallProperties.CreateNewTag());
                var toHeader = new SIPToHeader(null, destinationURI, null);

                SIPURI requestUri;
                if (!string.IsNullOrWhiteSpace(_domain))
                {
                    requestUri = new SIPURI(destination, _domain, null, SIPSchemesEnum.sip);
                    Console.WriteLine($"[MakeCall] Request-URI usando domain: {requestUri}");
                }
                else if (!string.IsNullOrWhiteSpace(_proxy))
                {
                    requestUri = new SIPURI(destination, _proxy, null, SIPSchemesEnum.sip);
                    Console.WriteLine($"[MakeCall] Request-URI usando proxy (fallback): {requestUri}");
                }
                else
                {
                    requestUri = destinationURI;
                    Console.WriteLine($"[MakeCall] Request-URI usando destinationURI: {requestUri}");
                }

                var inviteRequest = SIPRequest.GetRequest(SIPMethodsEnum.INVITE, requestUri, toHeader, fromHeader);

                inviteRequest.Header.CallId = CallProperties.CreateNewCallId();
                inviteRequest.Header.CSeq = 1;
                inviteRequest.Header.MaxForwards = 70;
                inviteRequest.Header.UserAgent = "SoltaDor/1.0";
                // InsertHeader rebuilds the request from its text and returns a new object, so the
                // variable must be reassigned or the header would be lost.
                inviteRequest = InsertHeader(inviteRequest, "Supported", "100rel, timer");
                inviteRequest = InsertHeader(inviteRequest, "Allow", "INVITE, ACK, CANCEL, BYE, OPTIONS, PRACK");

                var contactInfo = new SIPUserField(_username, BuildContactURI(includeTransport: true), null);
                inviteRequest.Header.Contact = new List<SIPContactHeader> { new SIPContactHeader(contactInfo) };

                if (!string.IsNullOrWhiteSpace(_proxy))
                {
                    Console.WriteLine($"[MakeCall] Proxy configurado: {_proxy} (Route header se manejará automáticamente)");
                }

                // The SDP offer uses the same address as Via and Contact, the public one once STUN
                // has answered, so the far side sends media back there.
                var localIp = GetContactIPAddress(GetLocalSipEndPoint().Address);
                _localRtpPort = RtpAudioSession.FindAvailablePort(_localRtpPort);
                var sdpOffer = BuildLocalSdp(localIp, _localRtpPort);
                inviteRequest.Body = sdpOffer;
                inviteRequest.Header.ContentType = "application/sdp";
                // Content-Length counts UTF-8 bytes of the SDP text, not characters.
                inviteRequest.Header.ContentLength = Encoding.UTF8.GetByteCount(sdpOffer);

                Console.WriteLine($"[MakeCall] Mensaje INVITE construido:");
                Console.WriteLine($"[MakeCall] Request-URI: {requestUri}");
                Console.WriteLine($"[MakeCall] From: {fromHeader}");
                Console.WriteLine($"[MakeCall] To: {toHeader}");
                Console.WriteLine($"[MakeCall] Call-ID: {inviteRequest.Header.CallId}");

                // All outbound state is reset before sending, because the receive loop may handle
                // a response as soon as the datagram leaves. Setting _activeInviteCallId is what
                // makes IsOutboundDialing true.
                _lastInviteRequest = inviteRequest;
                _inviteAuthAttempts = 0;
                _inviteAuthCompleted = false;
                _inviteFinalResponseReceived = false;
                _outboundHangupRequested = false;
                _outboundRemoteToTag = null;
                _sentInviteRequests.Clear();
                _sentInviteRawByCSeq.Clear();
                _outboundResponseEndpoint = null;
                _outboundPrackCSeq = 0;
                _terminatedOutboundCallIds.Clear();
                _terminatedInviteRequests.Clear();
                _activeInviteCallId = inviteRequest.Header.CallId;
                _lastOutboundCallId = inviteRequest.Header.CallId;

                Console.WriteLine($"[MakeCall] Enviando mensaje INVITE...");
                OnCallLog?.Invoke($"Enviando INVITE...");

                // Recorded before sending, so a CANCEL issued right after dialing already finds
                // this INVITE's text.
                TrackSentInvite(inviteRequest);
                await SendSipRequest(inviteRequest);
                Console.WriteLine($"[MakeCall] INVITE enviado, esperando respuesta del servidor...");

                OnCallLog?.Invoke($"INVITE enviado, esperando respuesta...");
                OnStatusMessage?.Invoke($"Marcando");
                OnOutgoingDialStarted?.Invoke();
                // Call state turns true when dialing starts, not when the far side answers.
                OnCallStateChanged?.Invoke(true);
            }
            catch (Exception ex)
            {
                var errorMsg = $"Error al realizar llamada: {ex.Message}";
                Console.WriteLine($"[MakeCall] EXCEPCIÓN: {errorMsg}");
                Console.WriteLine($"[MakeCall] Tipo de excepción: {ex.GetType().Name}");
                Console.WriteLine($"[MakeCall] StackTrace: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    Console.WriteLine($"[MakeCall] InnerException: {ex.InnerException.Message}");
                    Console.WriteLine($"[MakeCall] InnerException StackTrace: {ex.InnerException.StackTrace}");
                }
                OnStatusMessage?.Invoke(errorMsg);
                OnCallLog?.Invoke(errorMsg);
                OnOutgoingDialEnded?.Invoke();
                OnCallStateChanged?.Invoke(false);
                // On any failure the half-built call is cleared and audio devices are released, so
                // the next MakeCall starts clean.
                ClearOutboundCallState();
                StopAudio();
            }
        }

        /// <summary>
        /// Opens the microphone and speaker at 8 kHz, 16-bit mono, the sample format of G.711.
        /// Playback starts at once from an empty buffer; recording is not started here, and _waveIn
        /// is handed to the RTP session. On error only a log line is written, and StartRtpMedia
        /// checks for the missing devices.
        /// </summary>
        private void InitializeAudio()
        {
            try
            {
                if (_microphoneDeviceNumber.HasValue)
                {
                    _waveIn = new WaveInEvent
                    {
                        DeviceNumber = _microphoneDeviceNumber.Value,
                        WaveFormat = new NAudio.Wave.WaveFormat(8000, 16, 1)
                    };
                    Console.WriteLine($"[InitializeAudio] Usando micrófono dispositivo {_microphoneDeviceNumber.Value}");
                }
                else
                {
                    _waveIn = new WaveInEvent
                    {
                        WaveFormat = new NAudio.Wave.WaveFormat(8000, 16, 1)
                    };
                    Console.WriteLine($"[InitializeAudio] Usando micrófono por defecto");
                }

                if (_speakerDeviceNumber.HasValue)
                {
                    _waveOut = new WaveOutEvent
                    {
                        DeviceNumber = _speakerDeviceNumber.Value,
                        DesiredLatency = 100
                    };
                    Console.WriteLine($"[InitializeAudio] Usando altavoz dispositivo {_speakerDeviceNumber.Value}");
                }
                else
                {
                    _waveOut = new WaveOutEvent { DesiredLatency = 100 };
                    Console.WriteLine($"[InitializeAudio] Usando altavoz por defecto");
                }

                // Two seconds at 8000 samples/s, 2 bytes each, is 32,000 bytes; audio that arrives
                // while the buffer is full is dropped instead of raising an exception.
                _waveProvider = new BufferedWaveProvider(new NAudio.Wave.WaveFormat(8000, 16, 1))
                {
                    BufferDuration = TimeSpan.FromSeconds(2),
                    DiscardOnBufferOverflow = true
                };
                _waveOut.Init(_waveProvider);
                _waveOut.Play();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[InitializeAudio] Error al inicializar audio: {ex.Message}");
            }
        }

        /// <summary>
        /// Parses the far side's SDP, picks a codec common to it and _enabledCodecs, makes sure
        /// devices exist, and replaces any running RTP session with a new one on _localRtpPort
        /// using the current mute state. Each failure is logged and leaves signaling as it is, so
        /// the call goes on without audio.
        /// </summary>
        private void StartRtpMedia(string remoteSdp)
        {
            try
            {
                var remote = SdpMediaInfo.Parse(remoteSdp);
                if (remote == null)
                {
                    Console.WriteLine("[StartRtpMedia] No se pudo parsear SDP remoto");
                    OnCallLog?.Invoke("Error: SDP remoto inválido, sin audio");
                    return;
                }

                var codec = SdpMediaInfo.NegotiateCodec(remote, _enabledCodecs);
                if (codec == null)
                {
                    Console.WriteLine("[StartRtpMedia] Sin códec compatible con el servidor");
                    OnCallLog?.Invoke("Error: no hay códec de audio compatible");
                    return;
                }

                if (_waveIn == null || _waveProvider == null)
                    InitializeAudio();

                if (_waveIn == null || _waveProvider == null)
                {
                    OnCallLog?.Invoke("Error: dispositivos de audio no disponibles");
                    return;
                }

                // The previous session is disposed first so it releases the RTP port before the
                // new one starts.
                _rtpSession?.Dispose();
                _rtpSession = new RtpAudioSession();
                _rtpSession.Start(_localRtpPort, remote, codec.Value.PayloadType, codec.Value.UsePcmu, _waveIn, _waveProvider, _isMuted);

                Console.WriteLine($"[StartRtpMedia] RTP activo -> {remote.Ip}:{remote.Port} PT={codec.Value.PayloadType}");
                OnCallLog?.Invoke($"Audio RTP activo ({remote.Ip}:{remote.Port})");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[StartRtpMedia] Error: {ex.Message}");
                OnCallLog?.Invoke($"Error al iniciar audio RTP: {ex.Message}");
            }
        }

        /// <summary>
        /// Tears down RTP first, then capture, then playback, and drops the buffer. Exceptions are
        /// swallowed so that every hang-up path can call this without risk and go on to raise its
        /// events.
        /// </summary>
        private void StopAudio()
        {
            try
            {
                _rtpSession?.Dispose();
                _rtpSession = null;

                _waveIn?.StopRecording();
                _waveIn?.Dispose();
                _waveIn = null;
                _waveOut?.Stop();
                _waveOut?.Dispose();
                _waveOut = null;
                _waveProvider = null;
            }
            catch (Exception)
            {
            }
        }

        public void Hangup()
        {
            // No bloquear la UI mientras se envía CANCEL/BYE.
            _ = Task.Run(() => HangupAsync());
        }

        /// <summary>
        /// Takes a snapshot of the state first, because the sends below and
        /// MarkOutboundCallTerminated change it. One signal goes out: 486 for a ringing incoming
        /// call, BYE for an answered one, BYE for an outbound call past its final response, CANCEL
        /// for an outbound call still dialing. Then the call is marked ended and the events fire.
        /// </summary>
        private async Task HangupAsync()
        {
            try
            {
                var hadPendingIncoming = HasPendingIncomingCall;
                var hadActiveSession = IsCallSessionActive;
                // && binds tighter than ||, so the last term is (_activeInviteCallId set &&
                // _lastInviteRequest set).
                var hadOutbound = IsOutboundDialing || _isOutboundCallActive ||
                    !string.IsNullOrEmpty(_activeInviteCallId) && _lastInviteRequest != null;

                if (HasPendingIncomingCall)
                    await RejectIncomingCallAsync();
                else if (_isIncomingCallActive)
                    await SendIncomingBye();
                else if (hadOutbound)
                {
                    if (_isOutboundCallActive || _inviteFinalResponseReceived)
                        await SendOutboundBye();
                    else
                        await SendOutboundCancel();
                }

                if (hadOutbound)
                {
                    // Setting the flag and recording the Call-ID as ended makes any 487 or late
                    // 2xx that arrives now go down the ended-call path in HandleInviteResponse.
                    _outboundHangupRequested = true;
                    MarkOutboundCallTerminated();
                }

                // Nothing was active, so no events are raised; the finally block still clears the
                // flag.
                if (!hadActiveSession)
                    return;

                _userAgent?.Hangup();
                ClearIncomingCallState();

                if (hadPendingIncoming)
                    OnIncomingCallCancelled?.Invoke();

                // EndOutboundCallSession already stops audio and raises the end events, so only
                // the other cases do it here.
                if (hadOutbound)
                    EndOutboundCallSession("Llamada finalizada");
                else
                {
                    StopAudio();
                    OnOutgoingDialEnded?.Invoke();
                    OnCallLog?.Invoke("Llamada finalizada");
                    OnStatusMessage?.Invoke(_isRegistered ? "Conectado" : "Desconectado");
                    OnCallStateChanged?.Invoke(false);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[HangupAsync] Error: {ex.Message}");
                OnCallLog?.Invoke($"Error al colgar: {ex.Message}");
            }
            finally
            {
                _outboundHangupRequested = false;
            }
        }

        /// <summary>
        /// Reads the stored INVITE under the lock and does nothing if it is gone or already
        /// answered. It builds an SDP answer and a 200 OK that reuses the 180's To tag, sends it to
        /// the address the INVITE came from, and then starts RTP from the caller's offer.
        /// </summary>
        public void AnswerIncomingCall()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    SIPRequest? invite;
                    IPEndPoint? remote;

                    lock (_incomingCallLock)
                    {
                        invite = _incomingInviteRequest;
                        remote = _incomingRemoteEndPoint;
                        if (invite == null || remote == null || _incomingCallAnswered)
                            return;
                    }

                    InitializeAudio();

                    var localIp = GetContactIPAddress(GetLocalSipEndPoint().Address);
                    _localRtpPort = RtpAudioSession.FindAvailablePort(_localRtpPort);
                    var sdpAnswer = BuildLocalSdp(localIp, _localRtpPort);

                    var response = SIPResponse.GetResponse(invite, SIPResponseStatusCodesEnum.Ok, null);
                    if (!string.IsNullOrEmpty(_incomingToTag) && response.Header.To != null)
                        response.Header.To.ToTag = _incomingToTag;

                    var contactInfo = new SIPUserField(null, BuildContactURI(includeTransport: true), null);
                    response.Header.Contact = new List<SIPContactHeader> { new SIPContactHeader(contactInfo) };

                    response.Body = sdpAnswer;
                    response.Header.ContentType = "application/sdp";
                    response.Header.ContentLength = Encoding.UTF8.GetByteCount(sdpAnswer);

                    await SendRawSipMessage(response.ToString(), remote);

                    // Until this block runs, a retransmitted INVITE still gets a 180; after it,
                    // HandleIncomingInvite replays this 200 with the cached SDP.
                    lock (_incomingCallLock)
                    {
                        _incomingCallAnswered = true;
                        _isIncomingCallActive = true;
                        _incomingAnswerSdp = sdpAnswer;
                    }

                    StartRtpMedia(invite.Body);

                    OnCallLog?.Invoke("Llamada entrante contestada");
                    OnStatusMessage?.Invoke("Conectado");
                    OnCallStateChanged?.Invoke(true);
                    Console.WriteLine("[AnswerIncomingCall] 200 OK enviado");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[AnswerIncomingCall] Error: {ex.Message}");
                    OnCallLog?.Invoke($"Error al contestar: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// The UI events fire only if a 486 was actually sent; when no incoming INVITE is stored,
        /// this does nothing.
        /// </summary>
        public void RejectIncomingCall()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    if (!await RejectIncomingCallAsync())
                        return;

                    ClearIncomingCallState();
                    OnOutgoingDialEnded?.Invoke();
                    OnIncomingCallCancelled?.Invoke();
                    OnStatusMessage?.Invoke(_isRegistered ? "Conectado" : "Desconectado");
                    OnCallStateChanged?.Invoke(false);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[RejectIncomingCall] Error: {ex.Message}");
                    OnCallLog?.Invoke($"Error al rechazar: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Sends 486 Busy Here with the ringing dialog's To tag and returns whether it sent
        /// anything; clearing the stored call is left to the caller.
        /// </summary>
        private async Task<bool> RejectIncomingCallAsync()
        {
            SIPRequest? invite;
            IPEndPoint? remote;

            lock (_incomingCallLock)
            {
                invite = _incomingInviteRequest;
                remote = _incomingRemoteEndPoint;
            }

            if (invite == null || remote == null)
                return false;

            var response = SIPResponse.GetResponse(invite, SIPResponseStatusCodesEnum.BusyHere, null);
            if (!string.IsNullOrEmpty(_incomingToTag) && response.Header.To != null)
                response.Header.To.ToTag = _incomingToTag;

            await SendRawSipMessage(response.ToString(), remote);
            OnCallLog?.Invoke("Llamada entrante rechazada");
            Console.WriteLine("[RejectIncomingCall] 486 Busy Here enviado");
            return true;
        }

        /// <summary>
        /// Flips the flag and applies it to a live session; a session started later also receives
        /// it through StartRtpMedia. Returns the new state.
        /// </summary>
        public bool ToggleMute()
        {
            _isMuted = !_isMuted;
            _rtpSession?.SetMuted(_isMuted);
            return _isMuted;
        }

        public void Disconnect()
        {
            // CANCEL/BYE goes out before the call state is cleared and the socket is closed.
            _ = HangupAsync();

            _registrationTimer?.Dispose();
            _registrationTimer = null;

            if (_registerURI != null && _udpListener != null && _isRegistered)
            {
                try
                {
                    lock (_registrationLock)
                    {
                        _registerCSeq++;
                        _hasRetriedRegisterAuth = false;
                        _isUnregistering = true;
                    }
                    var unregisterRequest = BuildRegisterRequest(0);
                    _lastRegisterRequest = unregisterRequest;
                    // Blocks only until the Expires:0 datagram is sent, not until the registrar
                    // answers; that answer goes through HandleRegisterResponse like any other.
                    SendSipRequest(unregisterRequest).GetAwaiter().GetResult();
                    Console.WriteLine("[Disconnect] REGISTER Expires:0 enviado");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Disconnect] Error al desregistrar: {ex.Message}");
                }
            }

            _isRegistered = false;
            _isUnregistering = false;
            _registerFromTag = null;
            ClearOutboundCallState();
            ClearIncomingCallState();
            OnRegistrationStateChanged?.Invoke(false);
            OnStatusMessage?.Invoke("Desconectado");
        }

        /// <summary>
        /// Disconnect runs first, while the socket is still open, so the unregister can go out.
        /// Closing the socket then makes the pending ReceiveAsync fail and ends the receive loop.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
            StopAudio();
            _udpListener?.Close();
            _udpListener?.Dispose();
            _sipTransport?.Shutdown();
        }

        /// <summary>
        /// Resolves the SIP server on every call: a literal IP is used as is unless it is private,
        /// which throws; a hostname goes through DNS and SelectPublicIpv4Address. The port is
        /// always 5060.
        /// </summary>
        private IPEndPoint GetProxyEndPoint()
        {
            var proxyHost = SoltaDor.Services.SipConfigParser.NormalizeSipHost(!string.IsNullOrWhiteSpace(_proxy) ? _proxy : _domain);

            if (string.IsNullOrWhiteSpace(proxyHost))
                throw new InvalidOperationException("No hay servidor SIP configurado.");

            if (IPAddress.TryParse(proxyHost, out var parsedIp))
            {
                if (IsPrivateAddress(parsedIp))
                    throw new InvalidOperationException(
                        $"Servidor SIP con IP privada {parsedIp}. Desde internet use 203.0.113.10.");

                return new IPEndPoint(parsedIp, 5060);
            }

            try
            {
                var hostEntry = Dns.GetHostEntry(proxyHost);
                var ipAddress = SelectPublicIpv4Address(hostEntry.AddressList)
                    ?? throw new InvalidOperationException($"No se pudo resolver el hostname: {proxyHost}");

                if (IsPrivateAddress(ipAddress))
                    Console.WriteLine($"[GetProxyEndPoint] ADVERTENCIA: {proxyHost} -> {ipAddress} (privada). Configure proxy=203.0.113.10");
                else
                    Console.WriteLine($"[GetProxyEndPoint] {proxyHost} -> {ipAddress}");

                return new IPEndPoint(ipAddress, 5060);
            }
            catch (Exception ex) when (ex is not InvalidOperationException)
            {
                // The exception filter lets this method's own InvalidOperationException through
                // unchanged, so only DNS and socket errors are wrapped here.
                throw new InvalidOperationException($"No se pudo resolver el hostname: {proxyHost} ({ex.Message})");
            }
        }

        /// <summary>
        /// Prefiere una IPv4 pública; si no hay, la primera IPv4 o la primera dirección.
        /// </summary>
        private static IPAddress? SelectPublicIpv4Address(IPAddress[] addresses)
        {
            // Example: a private IPv4 and a public IPv4 give the public one; only IPv6 results
            // give the first of them; an empty list gives null, which GetProxyEndPoint turns into
            // an exception.
            var ipv4 = addresses
                .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                .ToList();

            return ipv4.FirstOrDefault(ip => !IsPrivateAddress(ip))
                ?? ipv4.FirstOrDefault()
                ?? addresses.FirstOrDefault();
        }

        /// <summary>
        /// Fixes the local address in Via and Contact, serializes, and sends to the proxy endpoint
        /// resolved afresh for each message. REGISTER and INVITE also log their request line and
        /// first Via line.
        /// </summary>
        private async Task SendSipRequest(SIPRequest sipRequest)
        {
            if (_udpListener == null)
            {
                _udpListener = new UdpClient(0);
            }

            // The binding is applied right before serialization, so each message reflects the
            // current STUN result and socket port.
            ApplyLocalBindingToRequest(sipRequest);
            var requestString = sipRequest.ToString();
            IPEndPoint destinationIPEndPoint = GetProxyEndPoint();
            var messageBytes = Encoding.UTF8.GetBytes(requestString);

            await _udpListener.SendAsync(messageBytes, messageBytes.Length, destinationIPEndPoint);

            Console.WriteLine($"[SendSipRequest] {sipRequest.Method} enviado a {destinationIPEndPoint}");
            if (sipRequest.Method == SIPMethodsEnum.REGISTER || sipRequest.Method == SIPMethodsEnum.INVITE)
            {
                var reqLine = requestString.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                    .FirstOrDefault();
                var viaLine = requestString.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                    .FirstOrDefault(line => line.StartsWith("Via:", StringComparison.OrdinalIgnoreCase));
                Console.WriteLine($"[SendSipRequest] {sipRequest.Method} -> {destinationIPEndPoint}");
                Console.WriteLine($"[SendSipRequest] {sipRequest.Method} Request-URI: {reqLine}");
                Console.WriteLine($"[SendSipRequest] {sipRequest.Method} Via: {viaLine}");
            }
        }

        /// <summary>
        /// Sends prebuilt text unchanged to the SIP server; the CANCEL path uses it so that no
        /// header is rewritten.
        /// </summary>
        private async Task SendRawToProxy(string message)
        {
            if (_udpListener == null)
            {
                _udpListener = new UdpClient(0);
            }

            var destination = GetProxyEndPoint();
            await SendRawSipMessage(message, destination);
            Console.WriteLine($"[SendRawToProxy] Mensaje enviado a {destination}");
        }

        /// <summary>
        /// Responses begin with the status line "SIP/2.0 ..."; requests begin with a method name.
        /// </summary>
        private static bool IsSipResponse(string message) =>
            message.TrimStart().StartsWith("SIP/2.0", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Handles one datagram at a time and awaits each handler before the next receive, so
        /// message handlers never overlap one another, though they can overlap calls coming from
        /// the UI. An error in one message is logged and the loop goes on; closing the socket ends
        /// it.
        /// </summary>
        private async Task ListenForIncomingSipMessages()
        {
            if (_udpListener == null)
                return;

            Console.WriteLine("[ListenForIncomingSipMessages] Listener SIP iniciado");

            try
            {
                while (true)
                {
                    var result = await _udpListener.ReceiveAsync();
                    var messageText = Encoding.UTF8.GetString(result.Buffer);

                    try
                    {
                        // During an outbound session a BYE is matched by text first, so the call
                        // ends even if the full parse below would reject the message.
                        if (HasActiveOutboundCallSession || _isOutboundCallActive)
                        {
                            LogOutboundSipMessage(messageText, result.RemoteEndPoint);
                            if (await TryHandleRawOutboundBye(messageText, result.RemoteEndPoint))
                                continue;
                        }

                        if (IsSipResponse(messageText))
                        {
                            var response = SIPResponse.ParseSIPResponse(messageText);
                            await HandleSIPResponse(response, result.RemoteEndPoint);
                        }
                        else
                        {
                            var request = SIPRequest.ParseSIPRequest(messageText);
                            await HandleIncomingSipRequest(request, result.RemoteEndPoint);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[ListenForIncomingSipMessages] Error al procesar mensaje: {ex.Message}");
                        Console.WriteLine($"[ListenForIncomingSipMessages] Mensaje: {messageText.Substring(0, Math.Min(120, messageText.Length))}...");

                        // Reached only when parsing or handling failed; these text-level checks
                        // can still end the outbound call on a BYE or a final failure response.
                        if (await TryHandleRawOutboundBye(messageText, result.RemoteEndPoint))
                            continue;

                        if (await TryHandleRawOutboundFailureResponse(messageText, result.RemoteEndPoint))
                            continue;
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                Console.WriteLine("[ListenForIncomingSipMessages] Listener cerrado");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ListenForIncomingSipMessages] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// OPTIONS and NOTIFY get 200 at once, INVITE, BYE and CANCEL go to their handlers, ACK is
        /// only logged, and any other method is logged and gets no response.
        /// </summary>
        private async Task HandleIncomingSipRequest(SIPRequest request, IPEndPoint remoteEndPoint)
        {
            if (request.Method == SIPMethodsEnum.OPTIONS)
            {
                var optionsResponse = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
                await SendRawSipMessage(optionsResponse.ToString(), remoteEndPoint);
                Console.WriteLine($"[HandleIncomingSipRequest] OPTIONS 200 OK -> {remoteEndPoint}");
                return;
            }

            if (request.Method == SIPMethodsEnum.NOTIFY)
            {
                var notifyResponse = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
                await SendRawSipMessage(notifyResponse.ToString(), remoteEndPoint);
                Console.WriteLine($"[HandleIncomingSipRequest] NOTIFY 200 OK -> {remoteEndPoint}");
                return;
            }

            if (request.Method == SIPMethodsEnum.INVITE)
            {
                await HandleIncomingInvite(request, remoteEndPoint);
                return;
            }

            if (request.Method == SIPMethodsEnum.BYE)
            {
                var byeCallId = NormalizeCallId(request.Header.CallId);
                // A BYE for the outbound call is handled as such only when no incoming call is
                // active; otherwise it falls through to the checks below.
                if (MatchesOutboundCallId(byeCallId) && !_isIncomingCallActive)
                {
                    await HandleOutboundRemoteBye(request, remoteEndPoint);
                    return;
                }

                // The call was already ended here, but the far side still needs a 200 or it keeps
                // retransmitting the BYE.
                if (_terminatedOutboundCallIds.Contains(byeCallId))
                {
                    var byeOkByCallId = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
                    await SendRawSipMessage(byeOkByCallId.ToString(), remoteEndPoint);
                    Console.WriteLine("[HandleIncomingSipRequest] BYE 200 OK (llamada ya terminada localmente)");
                    return;
                }

                await HandleIncomingBye(request, remoteEndPoint);
                return;
            }

            if (request.Method == SIPMethodsEnum.CANCEL)
            {
                await HandleIncomingCancel(request, remoteEndPoint);
                return;
            }

            if (request.Method == SIPMethodsEnum.ACK)
            {
                Console.WriteLine($"[HandleIncomingSipRequest] ACK recibido de {remoteEndPoint}");
                return;
            }

            Console.WriteLine($"[HandleIncomingSipRequest] Petición {request.Method} recibida de {remoteEndPoint}");
        }

        /// <summary>
        /// Answers 486 when another call is in the way or when AcceptIncomingCalls is false. A
        /// retransmission of the ringing INVITE gets the cached 200 or the 180 again. A new INVITE
        /// is stored, answered with 100 and 180, and announced through OnIncomingCall.
        /// </summary>
        private async Task HandleIncomingInvite(SIPRequest request, IPEndPoint remoteEndPoint)
        {
            var callId = request.Header.CallId;
            // An outbound call blocks incoming ones while it dials and while it is connected.
            var hasOutboundCallInProgress = !string.IsNullOrEmpty(_activeInviteCallId) && (!_inviteFinalResponseReceived || _isOutboundCallActive);

            lock (_incomingCallLock)
            {
                // The last term rejects a second caller while a different INVITE is still ringing;
                // the same Call-ID passes as a retransmission.
                if (_isIncomingCallActive || hasOutboundCallInProgress ||
                    (_incomingInviteRequest != null && !_incomingCallAnswered &&
                     _incomingInviteRequest.Header.CallId != callId))
                {
                    var busy = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.BusyHere, null);
                    // Sent from a separate task because the code is inside a lock, where await is
                    // not allowed.
                    _ = Task.Run(async () => await SendRawSipMessage(busy.ToString(), remoteEndPoint));
                    return;
                }
            }

            if (!AcceptIncomingCalls)
            {
                var reject = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.BusyHere, null);
                await SendRawSipMessage(reject.ToString(), remoteEndPoint);
                OnCallLog?.Invoke("Llamada rechazada: agente no disponible");
                Console.WriteLine("[HandleIncomingInvite] Rechazada - agente no disponible");
                return;
            }

            string? cachedAnswer;
            string? incomingToTag;
            bool answered;
            lock (_incomingCallLock)
            {
                answered = _incomingInviteRequest?.Header.CallId == callId && _incomingCallAnswered;
                cachedAnswer = _incomingAnswerSdp;
                incomingToTag = _incomingToTag;
            }

            // Same Call-ID means a retransmission. If the call is neither answered with a cached
            // SDP nor has a To tag yet, nothing is sent.
            if (_incomingInviteRequest?.Header.CallId == callId)
            {
                if (answered && !string.IsNullOrEmpty(cachedAnswer))
                {
                    var ok = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
                    if (!string.IsNullOrEmpty(incomingToTag) && ok.Header.To != null)
                        ok.Header.To.ToTag = incomingToTag;
                    ok.Body = cachedAnswer;
                    ok.Header.ContentType = "application/sdp";
                    ok.Header.ContentLength = Encoding.UTF8.GetByteCount(cachedAnswer);
                    await SendRawSipMessage(ok.ToString(), remoteEndPoint);
                }
                else if (!string.IsNullOrEmpty(incomingToTag))
                {
                    var ringing = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ringing, null);
                    ringing.Header.To!.ToTag = incomingToTag;
                    await SendRawSipMessage(ringing.ToString(), remoteEndPoint);
                }
                return;
            }

            // Stored before the 100 and 180 go out, so a retransmission arriving meanwhile is
            // recognized by the check above.
            lock (_incomingCallLock)
            {
                _incomingInviteRequest = request;
                _incomingRemoteEndPoint = remoteEndPoint;
                _incomingCallAnswered = false;
                _incomingAnswerSdp = null;
            }

            var trying = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Trying, null);
            await SendRawSipMessage(trying.ToString(), remoteEndPoint);

            var ringingResponse = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ringing, null);
            // Whatever To tag this 180 carries becomes the tag of the whole incoming dialog.
            _incomingToTag = ringingResponse.Header.To?.ToTag;
            await SendRawSipMessage(ringingResponse.ToString(), remoteEndPoint);

            var info = new IncomingCallInfo
            {
                CallerId = request.Header.From?.FromURI?.User ?? "Desconocido",
                DisplayName = request.Header.From?.FromName ?? string.Empty
            };

            Console.WriteLine($"[HandleIncomingInvite] Llamada de {info.DisplayText}");
            OnCallLog?.Invoke($"Llamada entrante de {info.DisplayText}");
            OnStatusMessage?.Invoke("Llamada entrante");
            OnIncomingCall?.Invoke(info);
        }

        /// <summary>
        /// Every BYE gets 200 first; local state is cleared and events are raised only when the
        /// Call-ID is the stored incoming call's.
        /// </summary>
        private async Task HandleIncomingBye(SIPRequest request, IPEndPoint remoteEndPoint)
        {
            var responseBye = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
            await SendRawSipMessage(responseBye.ToString(), remoteEndPoint);
            if (_incomingInviteRequest?.Header.CallId != request.Header.CallId)
                return;

            ClearIncomingCallState();
            StopAudio();
            OnCallLog?.Invoke("Llamada entrante finalizada (BYE remoto)");
            OnStatusMessage?.Invoke("Conectado");
            OnCallStateChanged?.Invoke(false);
            OnIncomingCallCancelled?.Invoke();
            Console.WriteLine("[HandleIncomingBye] BYE procesado");
        }

        /// <summary>
        /// The CANCEL itself always gets 200. Only an unanswered INVITE with the same Call-ID also
        /// gets 487 Request Terminated and is cleared; for an answered or unknown call the method
        /// stops after the 200.
        /// </summary>
        private async Task HandleIncomingCancel(SIPRequest request, IPEndPoint remoteEndPoint)
        {
            var cancelOk = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
            await SendRawSipMessage(cancelOk.ToString(), remoteEndPoint);

            SIPRequest? invite;
            lock (_incomingCallLock)
            {
                invite = _incomingInviteRequest;
            }

            if (invite != null && invite.Header.CallId == request.Header.CallId && !_incomingCallAnswered)
            {
                var terminated = SIPResponse.GetResponse(invite, SIPResponseStatusCodesEnum.RequestTerminated, null);
                if (!string.IsNullOrEmpty(_incomingToTag) && terminated.Header.To != null)
                    terminated.Header.To.ToTag = _incomingToTag;
                await SendRawSipMessage(terminated.ToString(), remoteEndPoint);
            }
            else
                return;

            ClearIncomingCallState();
            OnCallLog?.Invoke("Llamada entrante cancelada");
            OnStatusMessage?.Invoke("Conectado");
            OnIncomingCallCancelled?.Invoke();
            Console.WriteLine("[HandleIncomingCancel] CANCEL procesado");
        }

        private string BuildLocalSdp(string localIp, int rtpPort)
        {
            // Payload order is fixed as PCMU 0 then PCMA 8, whatever the order of the list.
            // Example with both enabled and port 5004: "m=audio 5004 RTP/AVP 0 8" followed by
            // rtpmap lines for 0 and 8.
            var codecs = new[] { (Name: "PCMU", PayloadType: 0), (Name: "PCMA", PayloadType: 8) }
                .Where(c => _enabledCodecs.Contains(c.Name, StringComparer.OrdinalIgnoreCase)).ToList();
            return
                $"v=0\r\n" +
                $"o=- 0 0 IN IP4 {localIp}\r\n" +
                $"s=Softphone Call\r\n" +
                $"c=IN IP4 {localIp}\r\n" +
                $"t=0 0\r\n" +
                $"m=audio {rtpPort} RTP/AVP {string.Join(" ", codecs.Select(c => c.PayloadType))}\r\n" +
                string.Concat(codecs.Select(c => $"a=rtpmap:{c.PayloadType} {c.Name}/8000\r\n"));
        }

        /// <summary>
        /// Builds the BYE with roles reversed: To is the caller's From with its tag, From is our To
        /// with _incomingToTag. The Request-URI is the caller's From URI. CSeq is the INVITE's plus
        /// one, so INVITE CSeq 101 gives BYE 102. It goes straight to the endpoint the INVITE came
        /// from.
        /// </summary>
        private async Task SendIncomingBye()
        {
            SIPRequest? invite;
            IPEndPoint? remote;

            lock (_incomingCallLock)
            {
                invite = _incomingInviteRequest;
                remote = _incomingRemoteEndPoint;
            }

            if (invite == null || remote == null)
                return;

            try
            {
                var byeUri = invite.Header.From?.FromURI ?? invite.URI;
                var toHeader = new SIPToHeader(
                    invite.Header.From?.FromName,
                    invite.Header.From?.FromURI,
                    invite.Header.From?.FromTag);
                var fromHeader = new SIPFromHeader(
                    invite.Header.To?.ToName,
                    invite.Header.To?.ToURI,
                    _incomingToTag);

                var bye = SIPRequest.GetRequest(SIPMethodsEnum.BYE, byeUri, toHeader, fromHeader);
                bye.Header.CallId = invite.Header.CallId;
                bye.Header.CSeq = invite.Header.CSeq + 1;
                bye.Header.MaxForwards = 70;
                bye.Header.UserAgent = "Softphone/1.0";

                await SendRawSipMessage(bye.ToString(), remote);
                Console.WriteLine("[SendIncomingBye] BYE enviado");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SendIncomingBye] Error: {ex.Message}");
            }
        }

        private void ClearIncomingCallState()
        {
            lock (_incomingCallLock)
            {
                _incomingInviteRequest = null;
                _incomingRemoteEndPoint = null;
                _incomingToTag = null;
                _incomingAnswerSdp = null;
                _incomingCallAnswered = false;
                _isIncomingCallActive = false;
            }
        }

        /// <summary>
        /// _lastOutboundCallId, the ended-call records, _outboundPrackCSeq and the hang-up flag are
        /// kept, so late messages of the finished call can still be matched; MakeCall resets those
        /// for the next call.
        /// </summary>
        private void ClearOutboundCallState()
        {
            _lastInviteRequest = null;
            _activeInviteCallId = null;
            _inviteAuthAttempts = 0;
            _inviteAuthCompleted = false;
            _inviteFinalResponseReceived = false;
            _outboundRemoteToTag = null;
            _isOutboundCallActive = false;
            _sentInviteRequests.Clear();
            _sentInviteRawByCSeq.Clear();
            _outboundResponseEndpoint = null;
        }

        /// <summary>
        /// Needs both the Call-ID and the INVITE. When the set reaches 11 entries both collections
        /// are emptied, including the entry just added.
        /// </summary>
        private void MarkOutboundCallTerminated()
        {
            if (string.IsNullOrEmpty(_activeInviteCallId) || _lastInviteRequest == null)
                return;

            var callId = NormalizeCallId(_activeInviteCallId);
            _terminatedOutboundCallIds.Add(callId);
            _terminatedInviteRequests[callId] = _lastInviteRequest;

            if (_terminatedOutboundCallIds.Count > 10)
            {
                _terminatedOutboundCallIds.Clear();
                _terminatedInviteRequests.Clear();
            }

            Console.WriteLine($"[MarkOutboundCallTerminated] Call-ID marcado como terminado: {_activeInviteCallId}");
        }

        /// <summary>
        /// Does nothing, apart from clearing the hang-up flag, when no outbound call is active, so
        /// the several paths that can end a call raise the end events only once. Otherwise it
        /// records the Call-ID as ended, clears state, stops audio and notifies; the status
        /// defaults to Conectado or Desconectado.
        /// </summary>
        private void EndOutboundCallSession(string logMessage, string? statusMessage = null)
        {
            var wasActive = _isOutboundCallActive || IsOutboundDialing || !string.IsNullOrEmpty(_activeInviteCallId);
            _outboundHangupRequested = false;
            if (!wasActive)
                return;

            if (!string.IsNullOrEmpty(_activeInviteCallId))
                MarkOutboundCallTerminated();

            ClearOutboundCallState();
            StopAudio();
            OnOutgoingDialEnded?.Invoke();
            OnCallLog?.Invoke(logMessage);
            OnStatusMessage?.Invoke(statusMessage ?? (_isRegistered ? "Conectado" : "Desconectado"));
            OnCallStateChanged?.Invoke(false);
        }

        /// <summary>
        /// Keeps one entry per CSeq and stores the request's text as it is at this moment.
        /// </summary>
        private void TrackSentInvite(SIPRequest invite)
        {
            _sentInviteRequests.RemoveAll(r => r.Header.CSeq == invite.Header.CSeq);
            _sentInviteRequests.Add(invite);
            _sentInviteRawByCSeq[invite.Header.CSeq] = invite.ToString();
        }

        /// <summary>
        /// Example with tag "abc": "To: &lt;sip:200@h&gt;" becomes "To: &lt;sip:200@h&gt;;tag=abc",
        /// and an existing tag is replaced. Without a tag request, any ";tag=..." is removed. Lines
        /// that are not To lines come back unchanged.
        /// </summary>
        private static string AdjustToHeaderLine(string toLine, bool withToTag, string? remoteToTag)
        {
            if (!toLine.StartsWith("To:", StringComparison.OrdinalIgnoreCase))
                return toLine;

            if (withToTag && !string.IsNullOrEmpty(remoteToTag))
            {
                if (toLine.Contains(";tag=", StringComparison.OrdinalIgnoreCase))
                    return Regex.Replace(toLine, @";tag=[^;\r\n]+", $";tag={remoteToTag}", RegexOptions.IgnoreCase);

                return toLine.TrimEnd() + $";tag={remoteToTag}";
            }

            return Regex.Replace(toLine, @";tag=[^;\r\n]+", "", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Turns an INVITE's text into a CANCEL: the request line keeps the URI and version,
        /// headers are copied up to the blank line with Via untouched, Content-Type and
        /// Content-Length are dropped because no body follows, To is adjusted, and "CSeq: 2 INVITE"
        /// becomes "CSeq: 2 CANCEL". A Reason header is added when missing, and Content-Length 0
        /// ends the message.
        /// </summary>
        private string BuildCancelRawFromInviteRaw(string inviteRaw, bool withToTag)
        {
            var lines = inviteRaw.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var sb = new StringBuilder();
            if (lines.Length == 0)
                return string.Empty;

            // "INVITE sip:x SIP/2.0" splits into three parts; a shorter first line just has its
            // method word replaced.
            var firstParts = lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (firstParts.Length >= 3)
                sb.Append($"CANCEL {firstParts[1]} {firstParts[2]}\r\n");
            else
            {
                sb.Append(lines[0].Replace("INVITE", "CANCEL", StringComparison.OrdinalIgnoreCase));
                sb.Append("\r\n");
            }

            var hasReason = false;
            for (var i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                if (string.IsNullOrEmpty(line))
                    break;

                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (line.StartsWith("To:", StringComparison.OrdinalIgnoreCase))
                    line = AdjustToHeaderLine(line, withToTag, _outboundRemoteToTag);

                if (line.StartsWith("CSeq:", StringComparison.OrdinalIgnoreCase))
                {
                    var parts = line.Split(new[] { ':' }, 2);
                    if (parts.Length == 2)
                    {
                        var value = parts[1].Trim();
                        var seqPart = value.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? value;
                        line = $"CSeq: {seqPart} CANCEL";
                    }
                }

                if (line.StartsWith("Reason:", StringComparison.OrdinalIgnoreCase))
                    hasReason = true;

                sb.Append(line);
                sb.Append("\r\n");
            }

            if (!hasReason)
                sb.Append("Reason: SIP;cause=487;text=Cancelled\r\n");

            sb.Append("Content-Length: 0\r\n\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Sends the same CANCEL three times, 200 ms apart: each time to the SIP server, and also
        /// to the last responding endpoint when one is known.
        /// </summary>
        private async Task SendCancelRaw(string inviteRaw, bool withToTag, int cSeq)
        {
            var cancelRaw = BuildCancelRawFromInviteRaw(inviteRaw, withToTag);
            if (string.IsNullOrWhiteSpace(cancelRaw))
                return;

            // CANCEL debe usar la MISMA transacción que el INVITE (branch + CSeq).
            // El branch viene del INVITE clonado; no llamar GetNewBranch.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                await SendRawToProxy(cancelRaw);
                if (_outboundResponseEndpoint != null)
                    await SendRawSipMessage(cancelRaw, _outboundResponseEndpoint);
                if (attempt < 2)
                    await Task.Delay(200);
            }

            Console.WriteLine($"[SendOutboundCancel] CANCEL enviado CSeq={cSeq}, ToTag={(withToTag ? _outboundRemoteToTag : "ninguno")}");
            Console.WriteLine($"[SendOutboundCancel] Mensaje:\n{cancelRaw}");
        }

        /// <summary>
        /// Falls back to the current INVITE's text when nothing was tracked, then works from the
        /// highest CSeq down. Each INVITE gets a tagless CANCEL and, once a remote tag is known, a
        /// tagged one too. Example: CSeqs 1 and 2 with a tag give 4 CANCELs, each sent 3 times to
        /// up to 2 endpoints.
        /// </summary>
        private async Task SendOutboundCancel()
        {
            if (_sentInviteRawByCSeq.Count == 0 && _lastInviteRequest != null)
                _sentInviteRawByCSeq[_lastInviteRequest.Header.CSeq] = _lastInviteRequest.ToString();

            if (_sentInviteRawByCSeq.Count == 0)
                return;

            foreach (var entry in _sentInviteRawByCSeq.OrderByDescending(kvp => kvp.Key))
            {
                await SendCancelRaw(entry.Value, withToTag: false, cSeq: entry.Key);
                if (!string.IsNullOrEmpty(_outboundRemoteToTag))
                    await SendCancelRaw(entry.Value, withToTag: true, cSeq: entry.Key);
            }

            OnCallLog?.Invoke("Llamada cancelada");
        }

        /// <summary>
        /// Builds the BYE from the current INVITE's URI, To and From, with the remote tag set on
        /// To. CSeq is the INVITE's plus PRACKs sent plus one, so it stays above every request
        /// already sent in the dialog. It goes to the proxy through SendSipRequest.
        /// </summary>
        private async Task SendOutboundBye()
        {
            if (_lastInviteRequest == null)
                return;

            var toHeader = _lastInviteRequest.Header.To;
            if (!string.IsNullOrEmpty(_outboundRemoteToTag) && toHeader != null)
                toHeader.ToTag = _outboundRemoteToTag;

            var bye = SIPRequest.GetRequest(
                SIPMethodsEnum.BYE,
                _lastInviteRequest.URI,
                toHeader,
                _lastInviteRequest.Header.From);

            bye.Header.CallId = _lastInviteRequest.Header.CallId;
            bye.Header.CSeq = _lastInviteRequest.Header.CSeq + _outboundPrackCSeq + 1;
            bye.Header.CSeqMethod = SIPMethodsEnum.BYE;
            bye.Header.MaxForwards = 70;
            bye.Header.UserAgent = "Softphone/1.0";

            await SendSipRequest(bye);
            Console.WriteLine("[SendOutboundBye] BYE enviado");
            OnCallLog?.Invoke("BYE enviado");
        }

        /// <summary>
        /// Answers 200 before anything else, ignores a Call-ID that does not match, and otherwise
        /// ends the outbound session.
        /// </summary>
        private async Task HandleOutboundRemoteBye(SIPRequest request, IPEndPoint remoteEndPoint)
        {
            var ok = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
            await SendRawSipMessage(ok.ToString(), remoteEndPoint);

            Console.WriteLine($"[HandleOutboundRemoteBye] BYE recibido Call-ID={request.Header.CallId}");
            if (!MatchesOutboundCallId(request.Header.CallId))
            {
                Console.WriteLine("[HandleOutboundRemoteBye] BYE ignorado (Call-ID no coincide con llamada saliente)");
                return;
            }

            EndOutboundCallSession("Llamada finalizada (remoto colgó)");
        }

        /// <summary>
        /// Sends text as given to any endpoint, and does nothing when there is no socket.
        /// </summary>
        private async Task SendRawSipMessage(string message, IPEndPoint remoteEndPoint)
        {
            if (_udpListener == null)
                return;

            var bytes = Encoding.UTF8.GetBytes(message);
            await _udpListener.SendAsync(bytes, bytes.Length, remoteEndPoint);
        }

        /// <summary>
        /// Routes by the CSeq method. INVITE responses are handled only for the outbound Call-ID
        /// while the call is live or recorded as ended. CANCEL and BYE responses are only logged,
        /// and responses to any other method, PRACK included, are dropped.
        /// </summary>
        private async Task HandleSIPResponse(SIPResponse response, IPEndPoint? remoteEndPoint = null)
        {
            var cseqMethod = response.Header.CSeqMethod;
            var callId = NormalizeCallId(response.Header.CallId);

            Console.WriteLine($"[HandleSIPResponse] {cseqMethod} {response.StatusCode} {response.ReasonPhrase} Call-ID={callId}");

            if (cseqMethod == SIPMethodsEnum.REGISTER)
            {
                await HandleRegisterResponse(response);
            }
            else if (cseqMethod == SIPMethodsEnum.INVITE && MatchesOutboundCallId(callId) &&
                     (HasActiveOutboundCallSession || _isOutboundCallActive || IsTerminatedOutboundCall(callId)))
            {
                await HandleInviteResponse(response, remoteEndPoint);
            }
            else if (cseqMethod == SIPMethodsEnum.CANCEL)
            {
                if (response.StatusCode >= 200 && response.StatusCode < 300)
                {
                    Console.WriteLine("[HandleSIPResponse] CANCEL aceptado por el servidor");
                }
                else if (response.StatusCode == 481)
                {
                    Console.WriteLine("[HandleSIPResponse] CANCEL 481 - el servidor no encontró la transacción");
                    OnCallLog?.Invoke("CANCEL rechazado (481), esperando 487 del INVITE...");
                }
            }
            else if (cseqMethod == SIPMethodsEnum.BYE)
            {
                Console.WriteLine($"[HandleSIPResponse] BYE {response.StatusCode} {response.ReasonPhrase}");
            }
        }

        /// <summary>
        /// A 401/407 earns one authenticated retry. A 2xx either confirms an unregister or marks
        /// the client registered, stores the granted lifetime and schedules the refresh. Any other
        /// status leaves the client unregistered, with status text raised only for 403 and for
        /// codes of 400 or more.
        /// </summary>
        private async Task HandleRegisterResponse(SIPResponse response)
        {
            if (response.StatusCode == 401 || response.StatusCode == 407)
            {
                var responseText = response.ToString();
                var useProxyAuth = response.StatusCode == 407;
                var authHeaderName = useProxyAuth ? "Proxy-Authenticate" : "WWW-Authenticate";
                var challengeHeader = ExtractHeaderValue(responseText, authHeaderName);

                Console.WriteLine($"[HandleRegisterResponse] {response.StatusCode} - {authHeaderName}: {challengeHeader}");

                if (string.IsNullOrEmpty(challengeHeader) || _lastRegisterRequest == null)
                {
                    OnStatusMessage?.Invoke("Error: no se pudo autenticar el registro");
                    _isRegistered = false;
                    OnRegistrationStateChanged?.Invoke(false);
                    return;
                }

                // A second challenge after the signed retry means the credentials were refused,
                // except during an unregister, where it is simply dropped.
                if (_hasRetriedRegisterAuth && !_isUnregistering)
                {
                    OnStatusMessage?.Invoke("Error: autenticación de registro rechazada");
                    OnCallLog?.Invoke("Error: autenticación de registro rechazada");
                    Console.WriteLine("[HandleRegisterResponse] Autenticación falló después de reintento");
                    _isRegistered = false;
                    OnRegistrationStateChanged?.Invoke(false);
                    return;
                }

                if (_hasRetriedRegisterAuth && _isUnregistering)
                {
                    Console.WriteLine("[HandleRegisterResponse] Desregistro sin autenticación adicional");
                    return;
                }

                _hasRetriedRegisterAuth = true;

                ParseAuthChallenge(challengeHeader);
                await ResendRegisterWithAuth(useProxyAuth);
            }
            else if (response.StatusCode >= 200 && response.StatusCode < 300)
            {
                // A 2xx to the Expires:0 request confirms Disconnect's unregister and must not
                // flip the state back to registered.
                if (_lastRegisterRequest?.Header.Expires == 0)
                {
                    Console.WriteLine("[HandleRegisterResponse] Desregistro confirmado");
                    return;
                }

                _isRegistered = true;
                // The first Contact's expiry wins when the registrar returns a binding; otherwise
                // the requested value is used, and 0 or less falls back to 3600.
                _registrationExpiresSeconds = response.Header.Contact?.Count > 0
                    ? response.Header.Contact[0].Expires
                    : _lastRegisterRequest?.Header.Expires ?? 3600;
                if (_registrationExpiresSeconds <= 0)
                    _registrationExpiresSeconds = 3600;

                OnStatusMessage?.Invoke("Registrado exitosamente");
                OnCallLog?.Invoke($"Registro SIP exitoso (Expires={_registrationExpiresSeconds}s)");
                OnRegistrationStateChanged?.Invoke(true);
                Console.WriteLine($"[HandleRegisterResponse] Registro OK, Expires={_registrationExpiresSeconds}");
                ScheduleRegistrationRefresh();
            }
            else
            {
                if (response.StatusCode == 403)
                {
                    OnStatusMessage?.Invoke("Error: credenciales de registro rechazadas (403)");
                    OnCallLog?.Invoke("Error: credenciales de registro rechazadas (403)");
                }
                else if (response.StatusCode >= 400)
                {
                    OnStatusMessage?.Invoke($"Error de registro: {response.StatusCode} {response.ReasonPhrase}");
                    OnCallLog?.Invoke($"Error de registro: {response.StatusCode} {response.ReasonPhrase}");
                }

                _isRegistered = false;
                OnRegistrationStateChanged?.Invoke(false);
            }
        }

        /// <summary>
        /// Trims whitespace and angle brackets so Call-IDs from parsed headers and from raw text
        /// compare equal; null or empty gives an empty string.
        /// </summary>
        private static string NormalizeCallId(string? callId)
        {
            if (string.IsNullOrEmpty(callId))
                return string.Empty;

            return callId.Trim().Trim('<', '>');
        }

        /// <summary>
        /// Indica si el Call-ID corresponde a la llamada saliente activa o a la última realizada.
        /// </summary>
        private bool MatchesOutboundCallId(string? callId)
        {
            // An empty Call-ID never matches, even when no outbound call exists.
            var normalized = NormalizeCallId(callId);
            if (string.IsNullOrEmpty(normalized))
                return false;

            if (!string.IsNullOrEmpty(_activeInviteCallId) && normalized == NormalizeCallId(_activeInviteCallId))
                return true;

            return !string.IsNullOrEmpty(_lastOutboundCallId) &&
                   normalized == NormalizeCallId(_lastOutboundCallId);
        }

        private bool HasActiveOutboundCallSession =>
            IsOutboundDialing || _isOutboundCallActive;

        private bool IsActiveInviteResponse(SIPResponse response)
        {
            var responseCallId = response.Header.CallId;
            return MatchesOutboundCallId(responseCallId) && HasActiveOutboundCallSession;
        }

        /// <summary>
        /// True for a Call-ID in the ended set, or for the last outbound Call-ID while a hang-up is
        /// in progress.
        /// </summary>
        private bool IsTerminatedOutboundCall(string? callId)
        {
            var normalized = NormalizeCallId(callId);
            return _terminatedOutboundCallIds.Contains(normalized) ||
                   (_outboundHangupRequested && normalized == NormalizeCallId(_lastOutboundCallId));
        }

        private static bool IsAuthChallenge(int statusCode) =>
            statusCode == 401 || statusCode == 407;

        /// <summary>
        /// Checks run in order: remember the responder, hand a live challenge to auth, handle ended
        /// calls, drop anything else not for the live call, ignore leftover challenges. Then 1xx
        /// reports progress and may PRACK; the listed failures ACK and end; a repeated final
        /// re-ACKs a 2xx; and the first final either connects the call or ends it.
        /// </summary>
        private async Task HandleInviteResponse(
            SIPResponse response,
            IPEndPoint? remoteEndPoint = null)
        {
            var callId = NormalizeCallId(response.Header.CallId);
            var statusCode = response.StatusCode;

            if (MatchesOutboundCallId(callId) && HasActiveOutboundCallSession && remoteEndPoint != null)
                _outboundResponseEndpoint = remoteEndPoint;

            if (MatchesOutboundCallId(callId) && HasActiveOutboundCallSession &&
                IsAuthChallenge(statusCode) && !IsTerminatedOutboundCall(callId))
            {
                await HandleInviteAuthChallenge(response, statusCode);
                return;
            }

            if (IsTerminatedOutboundCall(callId))
            {
                // A late 2xx for an ended call is ACKed with the INVITE stored for that Call-ID so
                // its transaction can close; no BYE is sent from here.
                if (statusCode >= 200 && statusCode < 300)
                {
                    if (_terminatedInviteRequests.TryGetValue(callId, out var terminatedInvite))
                        await SendInviteAck(response, terminatedInvite);
                    else if (_lastInviteRequest != null && callId == NormalizeCallId(_lastInviteRequest.Header.CallId))
                        await SendInviteAck(response, _lastInviteRequest);
                }
                else if (statusCode >= 400 && !IsAuthChallenge(statusCode))
                {
                    await AckTerminatedInviteIfPossible(response, callId);
                    EndOutboundCallSession(GetOutboundFailureMessage(response));
                }

                Console.WriteLine($"[HandleInviteResponse] Ignorando {statusCode} para llamada terminada ({callId})");
                return;
            }

            if (!MatchesOutboundCallId(callId) || !HasActiveOutboundCallSession)
                return;

            if (IsAuthChallenge(statusCode))
                return;

            // Any provisional response also marks authentication as done for the current CSeq,
            // which HandleInviteAuthChallenge relies on.
            if (statusCode >= 100 && statusCode < 200)
            {
                if (_inviteFinalResponseReceived)
                {
                    Console.WriteLine($"[HandleInviteResponse] Ignorando {statusCode} (respuesta final ya recibida)");
                    return;
                }
                _inviteAuthCompleted = true;
                if (statusCode == 100)
                {
                    OnCallLog?.Invoke("Servidor procesando llamada...");
                }
                else if (statusCode == 180 || statusCode == 183)
                {
                    OnCallLog?.Invoke($"Timbre: {statusCode} {response.ReasonPhrase}");
                    CaptureOutboundToTag(response);
                    await TrySendPrackAsync(response, remoteEndPoint);
                }
                return;
            }

            // Error o rechazo definitivo: ACK antes de liberar el Call-ID.
            if (statusCode is 404 or 408 or 480 or 486 or 487 or 603)
            {
                // These codes end the call at once, so _inviteFinalResponseReceived is never set
                // for them.
                await SendInviteAck(response);
                EndOutboundCallSession(GetOutboundFailureMessage(response));
                return;
            }

            // A retransmitted 2xx means the far side did not get the ACK, so it is ACKed again;
            // other repeats are dropped.
            if (_inviteFinalResponseReceived)
            {
                if (statusCode >= 200 && statusCode < 300)
                    await SendInviteAck(response);
                return;
            }

            _inviteFinalResponseReceived = true;
            CaptureOutboundToTag(response);

            if (statusCode >= 200 && statusCode < 300)
            {
                await SendInviteAck(response);
                _isOutboundCallActive = true;
                // Media starts from the SDP in the 2xx, which is the answer to the offer sent in
                // MakeCall.
                StartRtpMedia(response.Body);
                OnCallLog?.Invoke($"Llamada establecida: {response.StatusCode}");
                OnStatusMessage?.Invoke("Conectado");
                OnOutgoingDialEnded?.Invoke();
                OnCallStateChanged?.Invoke(true);
            }
            else if (statusCode == 403)
            {
                await SendInviteAck(response);
                EndOutboundCallSession(
                    "Error: Autenticación rechazada (403)",
                    _isRegistered ? "Conectado" : "Desconectado");
            }
            else if (statusCode >= 400 && !IsAuthChallenge(statusCode))
            {
                await SendInviteAck(response);
                EndOutboundCallSession(
                    $"Error: {statusCode} {response.ReasonPhrase}",
                    _isRegistered ? "Conectado" : "Desconectado");
            }
        }

        /// <summary>
        /// Ignores challenges for an older CSeq. At the current CSeq after a provisional, the same
        /// nonce with a remote tag is treated as a retransmission, and anything else restarts
        /// authentication; a later CSeq after a provisional is ignored. Example: 407 to CSeq 1
        /// gives resend 2, 407 again gives 3, and a third 407 ends the call.
        /// </summary>
        private async Task HandleInviteAuthChallenge(SIPResponse response, int statusCode)
        {
            var responseCSeq = response.Header.CSeq;
            var currentCSeq = _lastInviteRequest?.Header.CSeq ?? 0;
            if (responseCSeq < currentCSeq)
            {
                Console.WriteLine($"[HandleInviteAuthChallenge] Ignorando {statusCode} CSeq={responseCSeq} (transacción antigua, actual={currentCSeq})");
                return;
            }

            var responseText = response.ToString();
            var useProxyAuth = statusCode == 407;
            var authHeaderName = useProxyAuth ? "Proxy-Authenticate" : "WWW-Authenticate";
            var challengeHeader = ExtractHeaderValue(responseText, authHeaderName);
            if (_inviteAuthCompleted && responseCSeq == currentCSeq)
            {
                var challengeNonce = ExtractParameter(challengeHeader, "nonce");
                if (!string.IsNullOrEmpty(challengeNonce) && challengeNonce == _lastNonce &&
                    !string.IsNullOrEmpty(_outboundRemoteToTag))
                {
                    Console.WriteLine($"[HandleInviteAuthChallenge] Ignorando {statusCode} retransmitido durante timbre");
                    return;
                }

                if (_inviteAuthCompleted)
                {
                    Console.WriteLine($"[HandleInviteAuthChallenge] Nuevo reto {statusCode} (CSeq={responseCSeq}), re-autenticando...");
                    _inviteAuthCompleted = false;
                }
            } else if (_inviteAuthCompleted)
            {
                Console.WriteLine($"[HandleInviteAuthChallenge] Ignorando {statusCode} (autenticación ya completada)");
                return;
            }

            OnCallLog?.Invoke($"Autenticación requerida: {statusCode}");

            if (string.IsNullOrEmpty(challengeHeader) || _lastInviteRequest == null)
            {
                OnCallLog?.Invoke("Error: No se puede autenticar la llamada");
                return;
            }

            // Tope de 2 reintentos de autenticación.
            if (_inviteAuthAttempts >= 2)
            {
                EndOutboundCallSession(
                    "Error: autenticación de llamada rechazada",
                    _isRegistered ? "Conectado" : "Desconectado");
                return;
            }

            _inviteAuthAttempts++;

            ParseAuthChallenge(challengeHeader);
            // A 401 is answered with Authorization and a 407 with Proxy-Authorization.
            await ResendInviteWithAuth(useAuthorizationHeader: !useProxyAuth);
        }

        /// <summary>
        /// Only a non-empty tag replaces the stored one, so a tagless response does not erase it.
        /// </summary>
        private void CaptureOutboundToTag(SIPResponse response)
        {
            var toTag = response.Header.To?.ToTag;
            if (!string.IsNullOrEmpty(toTag))
                _outboundRemoteToTag = toTag;
        }

        private Task SendInviteAck(SIPResponse response) =>
            SendInviteAck(response, _lastInviteRequest);

        /// <summary>
        /// ACK copies the INVITE's Request-URI, From, Call-ID and CSeq number, with the response's
        /// To tag, and goes to the proxy. Example: a 200 to INVITE CSeq 2 gets "2 ACK". Errors are
        /// only logged.
        /// </summary>
        private async Task SendInviteAck(SIPResponse response, SIPRequest? inviteRequest)
        {
            if (inviteRequest == null)
                return;

            try
            {
                var toHeader = inviteRequest.Header.To;
                if (!string.IsNullOrEmpty(response.Header.To?.ToTag) && toHeader != null)
                    toHeader.ToTag = response.Header.To!.ToTag;

                var ack = SIPRequest.GetRequest(
                    SIPMethodsEnum.ACK,
                    inviteRequest.URI,
                    toHeader,
                    inviteRequest.Header.From);

                ack.Header.CallId = inviteRequest.Header.CallId;
                ack.Header.CSeq = inviteRequest.Header.CSeq;
                ack.Header.CSeqMethod = SIPMethodsEnum.ACK;
                ack.Header.MaxForwards = 70;

                await SendSipRequest(ack);
                Console.WriteLine($"[SendInviteAck] ACK enviado para respuesta {response.StatusCode}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SendInviteAck] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Without a realm in the challenge, _domain is used, or _proxy if _domain is null.
        /// </summary>
        private void ParseAuthChallenge(string challengeHeader)
        {
            _lastRealm = ExtractParameter(challengeHeader, "realm");
            _lastNonce = ExtractParameter(challengeHeader, "nonce");
            _lastQop = ExtractParameter(challengeHeader, "qop");

            if (string.IsNullOrEmpty(_lastRealm))
                _lastRealm = _domain ?? _proxy;

            Console.WriteLine($"[ParseAuthChallenge] realm='{_lastRealm}', nonce='{_lastNonce}', qop='{_lastQop}'");
        }

        /// <summary>
        /// Raises CSeq on the stored REGISTER, signs it, inserts the header by a text round trip,
        /// stores the result and sends it. The signature covers only method and Request-URI, so
        /// raising CSeq first does not change it.
        /// </summary>
        private async Task ResendRegisterWithAuth(bool useProxyAuth)
        {
            if (_lastRegisterRequest == null || string.IsNullOrEmpty(_lastNonce) || string.IsNullOrEmpty(_lastRealm))
            {
                Console.WriteLine("[ResendRegisterWithAuth] Faltan datos de autenticación");
                return;
            }

            lock (_registrationLock)
            {
                _registerCSeq++;
                _lastRegisterRequest.Header.CSeq = _registerCSeq;
            }

            var authHeader = BuildDigestAuthorization(_lastRegisterRequest, SIPMethodsEnum.REGISTER, useProxyAuth);
            var headerName = useProxyAuth ? "Proxy-Authorization" : "Authorization";

            var authenticatedRegister = InsertAuthHeader(_lastRegisterRequest, headerName, authHeader);
            _lastRegisterRequest = authenticatedRegister;

            Console.WriteLine($"[ResendRegisterWithAuth] Reenviando REGISTER con {headerName}");
            OnStatusMessage?.Invoke("Autenticando registro...");
            await SendSipRequest(_lastRegisterRequest);
        }

        /// <summary>
        /// Finds the first line starting with the header name, case-insensitive, and returns its
        /// trimmed value, or "" when absent. Example: "CSeq: 2 INVITE" gives "2 INVITE".
        /// </summary>
        private string ExtractHeaderValue(string messageText, string headerName)
        {
            var pattern = $@"^{headerName}:\s*(.+)$";
            foreach (var line in messageText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                var match = Regex.Match(line, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (match.Success)
                {
                    return match.Groups[1].Value.Trim();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Quoted values are tried first, then bare tokens ending at a comma or whitespace.
        /// Example: qop="auth,auth-int" gives "auth,auth-int", and algorithm=MD5 gives "MD5".
        /// </summary>
        private string ExtractParameter(string header, string parameterName)
        {
            var quotedPattern = $@"{parameterName}=""([^""]+)""";
            var match = Regex.Match(header, quotedPattern, RegexOptions.IgnoreCase);
            if (match.Success)
                return match.Groups[1].Value;

            var tokenPattern = $@"{parameterName}=([^,\s]+)";
            match = Regex.Match(header, tokenPattern, RegexOptions.IgnoreCase);
            if (match.Success)
                return match.Groups[1].Value;

            return string.Empty;
        }

        /// <summary>
        /// HA1 = MD5(user:realm:password) and HA2 = MD5(method:uri). With qop the result is
        /// MD5(HA1:nonce:nc:cnonce:qop:HA2); without it, MD5(HA1:nonce:HA2). An empty cnonce is
        /// replaced by 16 hex characters.
        /// </summary>
        private string CalculateDigestResponse(
            string username,
            string password,
            string realm,
            string nonce,
            string method,
            string uri,
            string qop = "auth",
            string nc = "00000001",
            string cnonce = "")
        {
            var a1 = $"{username}:{realm}:{password}";
            var ha1 = CalculateMD5Hash(a1);

            var a2 = $"{method}:{uri}";
            var ha2 = CalculateMD5Hash(a2);

            string response;
            if (string.IsNullOrEmpty(qop))
            {
                var combined = $"{ha1}:{nonce}:{ha2}";
                response = CalculateMD5Hash(combined);
            }
            else
            {
                if (string.IsNullOrEmpty(cnonce))
                    cnonce = Guid.NewGuid().ToString("N")[..16];

                var combined = $"{ha1}:{nonce}:{nc}:{cnonce}:{qop}:{ha2}";
                response = CalculateMD5Hash(combined);
            }

            return response;
        }

        private string CalculateMD5Hash(string input)
        {
            using var md5 = MD5.Create();
            var inputBytes = Encoding.UTF8.GetBytes(input);
            var hashBytes = md5.ComputeHash(inputBytes);
            // Lowercase hex with the dashes removed: 32 characters for the 16-byte hash.
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
        }

        /// <summary>
        /// Raises CSeq on the current INVITE before signing, replaces it with the signed copy,
        /// records that copy under its new CSeq so a CANCEL can cover both transactions, and sends
        /// it.
        /// </summary>
        private async Task ResendInviteWithAuth(bool useAuthorizationHeader)
        {
            if (_lastInviteRequest == null || string.IsNullOrEmpty(_lastNonce) || string.IsNullOrEmpty(_lastRealm))
            {
                Console.WriteLine("[ResendInviteWithAuth] Faltan datos para autenticación");
                return;
            }

            _lastInviteRequest.Header.CSeq++;

            var headerName = useAuthorizationHeader ? "Authorization" : "Proxy-Authorization";
            var authHeader = BuildDigestAuthorization(_lastInviteRequest, SIPMethodsEnum.INVITE, useAuthorizationHeader);

            _lastInviteRequest = InsertAuthHeader(_lastInviteRequest, headerName, authHeader);

            Console.WriteLine($"[ResendInviteWithAuth] Reenviando INVITE con {headerName} (CSeq={_lastInviteRequest.Header.CSeq})");
            OnCallLog?.Invoke($"Reenviando INVITE con autenticación ({headerName})...");
            TrackSentInvite(_lastInviteRequest);
            await SendSipRequest(_lastInviteRequest);
        }

        /// <summary>
        /// ACKs a failure for an ended call with the INVITE stored for it, or with the current
        /// INVITE when the Call-ID matches that one.
        /// </summary>
        private async Task AckTerminatedInviteIfPossible(SIPResponse response, string? callId)
        {
            var normalized = NormalizeCallId(callId);
            if (_terminatedInviteRequests.TryGetValue(normalized, out var terminatedInvite))
                await SendInviteAck(response, terminatedInvite);
            else if (_lastInviteRequest != null && normalized == NormalizeCallId(_lastInviteRequest.Header.CallId))
                await SendInviteAck(response, _lastInviteRequest);
        }

        /// <summary>
        /// Codes not listed here give the generic "Llamada finalizada (code)" text.
        /// </summary>
        private static string GetOutboundFailureMessage(SIPResponse response) => response.StatusCode switch
        {
            486 => "Destino ocupado (486)",
            603 => "Llamada rechazada (603)",
            480 => "Destino no disponible (480)",
            487 => "Llamada cancelada (487)",
            408 => "Sin respuesta (408)",
            404 => "Número no encontrado (404)",
            _ => $"Llamada finalizada ({response.StatusCode})"
        };

        private string GetDigestUri(SIPRequest request)
        {
            return request.URI.ToString();
        }

        private string BuildDigestAuthorization(SIPRequest request, SIPMethodsEnum method, bool useProxyAuth)
        {
            // Signs the Request-URI exactly as it is serialized, so the uri field in the header
            // and the one in the hash are the same text.
            var digestUri = GetDigestUri(request);
            // Takes the first qop token, so "auth,auth-int" signs with "auth"; with no qop the
            // short form without nc or cnonce is produced. nc stays 00000001 and each header gets
            // a fresh 16-character cnonce.
            var qop = string.IsNullOrWhiteSpace(_lastQop)
                ? string.Empty
                : _lastQop!.Split(',')[0].Trim();
            var nc = "00000001";
            var cnonce = Guid.NewGuid().ToString("N")[..16];

            var digestResponse = CalculateDigestResponse(
                _username,
                _password,
                _lastRealm!,
                _lastNonce!,
                method.ToString(),
                digestUri,
                qop,
                nc,
                cnonce);

            if (!string.IsNullOrEmpty(qop))
            {
                return $@"Digest username=""{_username}"", realm=""{_lastRealm}"", nonce=""{_lastNonce}"", uri=""{digestUri}"", response=""{digestResponse}"", algorithm=MD5, qop={qop}, nc={nc}, cnonce=""{cnonce}""";
            }

            return $@"Digest username=""{_username}"", realm=""{_lastRealm}"", nonce=""{_lastNonce}"", uri=""{digestUri}"", response=""{digestResponse}"", algorithm=MD5";
        }

        /// <summary>
        /// Removes every existing Authorization and Proxy-Authorization line, whichever one is
        /// being added, so at most one credential goes out. The new line goes before
        /// Content-Length, or before the blank line, or at the end. Each removal starts at the CRLF
        /// before the header and stops at the next one, leaving the line ending in place.
        /// </summary>
        private SIPRequest InsertAuthHeader(SIPRequest request, string headerName, string headerValue)
        {
            var requestString = request.ToString();

            // Matched at a line start, so "Authorization:" is not found inside "Proxy-Authorization:".
            foreach (var existingHeader in new[] { "\r\nAuthorization:", "\r\nProxy-Authorization:" })
            {
                var existingIndex = requestString.IndexOf(existingHeader, StringComparison.OrdinalIgnoreCase);
                while (existingIndex >= 0)
                {
                    var lineEnd = requestString.IndexOf("\r\n", existingIndex + 2, StringComparison.Ordinal);
                    if (lineEnd <= existingIndex)
                        break;
                    requestString = requestString.Remove(existingIndex, lineEnd - existingIndex);
                    existingIndex = requestString.IndexOf(existingHeader, StringComparison.OrdinalIgnoreCase);
                }
            }

            var newHeader = $"{headerName}: {headerValue}\r\n";
            var contentLengthIndex = requestString.IndexOf("Content-Length:", StringComparison.OrdinalIgnoreCase);

            if (contentLengthIndex > 0)
            {
                requestString = requestString.Insert(contentLengthIndex, newHeader);
            }
            else
            {
                var bodyStart = requestString.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (bodyStart > 0)
                {
                    requestString = requestString.Insert(bodyStart + 2, newHeader);
                }
                else
                {
                    requestString = requestString.TrimEnd() + "\r\n" + newHeader;
                }
            }

            return SIPRequest.ParseSIPRequest(requestString);
        }

        /// <summary>
        /// Removes every line that starts with this header name, together with its CRLF, then
        /// inserts the new line with the same placement rules as InsertAuthHeader and parses the
        /// text again.
        /// </summary>
        private SIPRequest InsertHeader(SIPRequest request, string headerName, string headerValue)
        {
            var requestString = request.ToString();

            var existingIndex = requestString.IndexOf(headerName + ":", StringComparison.OrdinalIgnoreCase);
            while (existingIndex >= 0)
            {
                var lineEnd = requestString.IndexOf("\r\n", existingIndex, StringComparison.Ordinal);
                if (lineEnd <= existingIndex)
                    break;
                requestString = requestString.Remove(existingIndex, lineEnd - existingIndex + 2);
                existingIndex = requestString.IndexOf(headerName + ":", StringComparison.OrdinalIgnoreCase);
            }

            var newHeader = $"{headerName}: {headerValue}\r\n";
            var contentLengthIndex = requestString.IndexOf("Content-Length:", StringComparison.OrdinalIgnoreCase);

            if (contentLengthIndex > 0)
            {
                requestString = requestString.Insert(contentLengthIndex, newHeader);
            }
            else
            {
                var bodyStart = requestString.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (bodyStart > 0)
                    requestString = requestString.Insert(bodyStart + 2, newHeader);
                else
                    requestString = requestString.TrimEnd() + "\r\n" + newHeader;
            }

            return SIPRequest.ParseSIPRequest(requestString);
        }

        private void LogOutboundSipMessage(string messageText, IPEndPoint remoteEndPoint)
        {
            // Logs at most the first 280 characters, with line breaks turned into " | " so a
            // message fits on one log line.
            var preview = messageText.Substring(0, Math.Min(280, messageText.Length))
                .Replace("\r\n", " | ", StringComparison.Ordinal);
            Console.WriteLine($"[SIP-RX] {remoteEndPoint} -> {preview}");
        }

        /// <summary>
        /// Works on raw text, only during an outbound session and only for a BYE whose Call-ID
        /// matches. It answers 200 if the text parses and ends the session either way. Returning
        /// true tells the receive loop the message is done.
        /// </summary>
        private async Task<bool> TryHandleRawOutboundBye(string messageText, IPEndPoint remoteEndPoint)
        {
            if (IsSipResponse(messageText) || (!HasActiveOutboundCallSession && !_isOutboundCallActive))
                return false;

            if (!messageText.TrimStart().StartsWith("BYE", StringComparison.OrdinalIgnoreCase))
                return false;

            var byeCallId = NormalizeCallId(ExtractHeaderValue(messageText, "Call-ID"));
            if (!MatchesOutboundCallId(byeCallId))
                return false;

            Console.WriteLine($"[TryHandleRawOutboundBye] BYE detectado Call-ID={byeCallId}");
            try
            {
                var request = SIPRequest.ParseSIPRequest(messageText);
                var ok = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
                await SendRawSipMessage(ok.ToString(), remoteEndPoint);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TryHandleRawOutboundBye] Error al responder BYE: {ex.Message}");
            }

            EndOutboundCallSession("Llamada finalizada (BYE remoto)");
            OnCallLog?.Invoke("Remoto colgó (BYE)");
            return true;
        }

        /// <summary>
        /// Text-level fallback used when parsing failed. It skips CANCEL responses, 1xx, 2xx and
        /// 401/407 challenges, and ends the outbound session for any other status of 300 or more.
        /// Example: 486 ends the call, while 183 or 407 returns false.
        /// </summary>
        private Task<bool> TryHandleRawOutboundFailureResponse(string messageText, IPEndPoint remoteEndPoint)
        {
            if (!IsSipResponse(messageText) || (!HasActiveOutboundCallSession && !_isOutboundCallActive))
                return Task.FromResult(false);

            var callId = NormalizeCallId(ExtractHeaderValue(messageText, "Call-ID"));
            if (!MatchesOutboundCallId(callId))
                return Task.FromResult(false);

            var cseqMethod = ExtractHeaderValue(messageText, "CSeq");
            if (cseqMethod.Contains("CANCEL", StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(false);

            var statusMatch = Regex.Match(messageText, @"SIP/2\.0\s+(\d{3})", RegexOptions.IgnoreCase);
            if (!statusMatch.Success || !int.TryParse(statusMatch.Groups[1].Value, out var statusCode))
                return Task.FromResult(false);

            if (statusCode >= 100 && (statusCode < 300 || statusCode == 401 || statusCode == 407))
                return Task.FromResult(false);

            Console.WriteLine($"[TryHandleRawOutboundFailureResponse] Respuesta final {statusCode} Call-ID={callId}");
            EndOutboundCallSession(GetOutboundFailureMessageFromCode(statusCode));
            OnCallLog?.Invoke($"Llamada finalizada ({statusCode})");
            return Task.FromResult(true);
        }

        private static string GetOutboundFailureMessageFromCode(int statusCode) => statusCode switch
        {
            486 => "Destino ocupado (486)",
            603 => "Llamada rechazada (603)",
            480 => "Destino no disponible (480)",
            487 => "Llamada cancelada (487)",
            408 => "Sin respuesta (408)",
            404 => "Número no encontrado (404)",
            _ => $"Llamada finalizada ({statusCode})"
        };

        /// <summary>
        /// Runs only for a provisional response with a numeric RSeq. It builds the PRACK by hand:
        /// Request-URI from the response's Contact or else the INVITE's URI, a fresh branch, From
        /// and To from the INVITE plus the remote tag. Example: INVITE CSeq 2 and RSeq 1 give
        /// "CSeq: 3 PRACK" and "RAck: 1 2 INVITE".
        /// </summary>
        private async Task TrySendPrackAsync(SIPResponse response, IPEndPoint? remoteEndPoint)
        {
            var responseText = response.ToString();
            var rseqValue = ExtractHeaderValue(responseText, "RSeq");
            if (string.IsNullOrWhiteSpace(rseqValue) || _lastInviteRequest == null)
                return;

            if (!int.TryParse(rseqValue.Trim(), out var rseq))
                return;

            _outboundPrackCSeq++;
            var prackCSeq = _lastInviteRequest.Header.CSeq + _outboundPrackCSeq;
            var inviteCSeq = response.Header.CSeq;
            var toTag = response.Header.To?.ToTag ?? _outboundRemoteToTag ?? string.Empty;
            var fromTag = _lastInviteRequest.Header.From?.FromTag ?? string.Empty;
            var callId = _lastInviteRequest.Header.CallId;
            var contactUri = response.Header.Contact?.FirstOrDefault()?.ContactURI?.ToString()
                ?? _lastInviteRequest.URI.ToString();
            var toUri = _lastInviteRequest.Header.To?.ToURI?.ToString() ?? string.Empty;
            var toName = _lastInviteRequest.Header.To?.ToName ?? string.Empty;
            var fromUri = _lastInviteRequest.Header.From?.FromURI?.ToString() ?? string.Empty;
            var fromName = _lastInviteRequest.Header.From?.FromName ?? string.Empty;

            var local = GetLocalSipEndPoint();
            var localIp = GetContactIPAddress(local.Address);
            // The 8-character prefix plus the first 16 hex digits of a new GUID gives a
            // 24-character branch.
            var branch = $"z9hG4bK-{Guid.NewGuid():N}"[..24];

            var sb = new StringBuilder();
            sb.Append($"PRACK {contactUri} SIP/2.0\r\n");
            sb.Append($"Via: SIP/2.0/UDP {localIp}:{local.Port};branch={branch};rport\r\n");
            sb.Append(string.IsNullOrEmpty(fromName)
                ? $"From: <{fromUri}>;tag={fromTag}\r\n"
                : $"From: \"{fromName}\" <{fromUri}>;tag={fromTag}\r\n");

            var toHeaderValue = string.IsNullOrEmpty(toName) ? $"<{toUri}>" : $"\"{toName}\" <{toUri}>";
            if (!string.IsNullOrEmpty(toTag))
                toHeaderValue += $";tag={toTag}";
            sb.Append($"To: {toHeaderValue}\r\n");
            sb.Append($"Call-ID: {callId}\r\n");
            sb.Append($"CSeq: {prackCSeq} PRACK\r\n");
            sb.Append($"RAck: {rseq} {inviteCSeq} INVITE\r\n");
            sb.Append("Max-Forwards: 70\r\n");
            sb.Append("User-Agent: Softphone/1.0\r\n");
            sb.Append("Content-Length: 0\r\n\r\n");

            // Goes to the endpoint that sent the provisional response, then to the last known
            // responder, then to the SIP server.
            var destination = remoteEndPoint ?? _outboundResponseEndpoint ?? GetProxyEndPoint();
            await SendRawSipMessage(sb.ToString(), destination);
            Console.WriteLine($"[TrySendPrack] PRACK enviado RSeq={rseq} CSeq={prackCSeq}");
            OnCallLog?.Invoke($"PRACK enviado (RSeq={rseq})");
        }
    }
}
