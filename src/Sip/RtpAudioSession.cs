/*
 * Carries G.711 audio over RTP for one call. Microphone bytes from a caller-supplied NAudio
 * WaveInEvent, read as 16-bit samples, are cut into 20 ms frames, encoded as μ-law or A-law, given
 * a 12-byte RTP header and sent by UDP to the remote SDP endpoint. A background loop decodes
 * incoming packets into 16-bit PCM and adds them to the caller's BufferedWaveProvider. Start first
 * tears down any earlier session through StopInternal, which Dispose also uses. Muting stops
 * capture instead of sending silence.
 */
using System.Net;
using System.Net.Sockets;
using NAudio.Codecs;
using NAudio.Wave;

namespace SoltaDor.Sip;

/// <summary>
/// Medios RTP de audio G.711 para llamadas SIP nativas.
/// </summary>
public sealed class RtpAudioSession : IDisposable
{
    private const int SampleRate = 8000;

    /// <summary>
    /// 160 samples at 8000 Hz is 20 ms of audio per packet, and also the RTP timestamp step per
    /// packet.
    /// </summary>
    private const int FrameSamples = 160;

    /// <summary>
    /// Two bytes per 16-bit sample: 160 × 2 = 320 PCM bytes make one frame.
    /// </summary>
    private const int PcmFrameBytes = FrameSamples * 2;

    private UdpClient? _udpClient;
    private IPEndPoint? _remoteEndpoint;
    private WaveInEvent? _waveIn;
    private EventHandler<WaveInEventArgs>? _dataAvailableHandler;
    private BufferedWaveProvider? _waveProvider;
    private readonly List<byte> _captureBuffer = [];
    /// <summary>
    /// Random SSRC identifies this sender's stream in every outgoing header; it lies between 1 and
    /// int.MaxValue - 1.
    /// </summary>
    private readonly uint _ssrc = (uint)Random.Shared.Next(1, int.MaxValue);
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveTask;
    private ushort _sequence;
    private uint _timestamp;
    private byte _payloadType;
    private bool _usePcmu = true;
    private bool _isMuted;
    /// <summary>
    /// False until the first accepted packet arrives; after that, only packets from that exact
    /// address and port are played.
    /// </summary>
    private bool _remoteLatched;

    /// <summary>
    /// Tests preferredPort by binding a UdpClient and releasing it at once; if that bind fails, it
    /// asks the OS for any free port and returns that port number.
    /// </summary>
    public static int FindAvailablePort(int preferredPort)
    {
        try
        {
            using var client = new UdpClient(preferredPort);
            return preferredPort;
        }
        catch (SocketException)
        {
            using var client = new UdpClient(0);
            return ((IPEndPoint)client.Client.LocalEndPoint!).Port;
        }
    }

    public void Start(
        int localPort,
        SdpMediaInfo remote,
        byte payloadType,
        bool usePcmu,
        WaveInEvent waveIn,
        BufferedWaveProvider waveProvider,
        bool muted)
    {
        // Clearing the earlier session first lets Start be called again without leaving an old
        // socket, receive task or capture handler running.
        StopInternal();

        _payloadType = payloadType;
        _usePcmu = usePcmu;
        _waveIn = waveIn;
        _waveProvider = waveProvider;
        _isMuted = muted;

        // IPAddress.Parse throws on a malformed address; SdpMediaInfo.Parse only yields addresses
        // that already passed TryParse.
        _remoteEndpoint = new IPEndPoint(IPAddress.Parse(remote.Ip), remote.Port);
        _remoteLatched = false;
        _udpClient = new UdpClient(localPort);
        _receiveCts = new CancellationTokenSource();

        // The receive loop runs on the thread pool and is ended by cancelling _receiveCts.
        _receiveTask = Task.Run(() => ReceiveLoopAsync(_receiveCts.Token));

        // The delegate is stored so StopInternal can unsubscribe the same instance it subscribed.
        _dataAvailableHandler = OnAudioCaptured;
        _waveIn.DataAvailable += _dataAvailableHandler;

        // When starting muted, capture is left off; SetMuted(false) starts it later.
        if (!_isMuted)
        {
            _waveIn.StartRecording();
        }

        Console.WriteLine($"[RtpAudioSession] Escuchando RTP en puerto {localPort}, enviando a {_remoteEndpoint} PT={payloadType}");
    }

    public void SetMuted(bool muted)
    {
        // Ignores a call that repeats the current state, and any call made before Start has
        // supplied a capture device.
        if (_isMuted == muted || _waveIn == null)
        {
            return;
        }

        _isMuted = muted;

        if (muted)
        {
            _waveIn.StopRecording();
            // Drops a partly filled frame so that audio from before the mute is not joined to
            // audio from after it.
            lock (_captureBuffer)
            {
                _captureBuffer.Clear();
            }
            return;
        }

        _waveIn.StartRecording();
    }

    private void OnAudioCaptured(object? sender, WaveInEventArgs args)
    {
        if (_udpClient == null || _remoteEndpoint == null || args.BytesRecorded <= 0)
        {
            return;
        }

        lock (_captureBuffer)
        {
            // Fills the buffer one 320-byte frame at a time and sends each full frame, keeping the
            // remainder for the next callback. Example: 800 bytes arriving with 100 already
            // buffered are copied as 220, 320 and 260 bytes, which sends two frames and keeps 260
            // bytes.
            var offset = 0;
            while (offset < args.BytesRecorded)
            {
                var needed = PcmFrameBytes - _captureBuffer.Count;
                var copy = Math.Min(args.BytesRecorded - offset, needed);
                for (var i = 0; i < copy; i++)
                {
                    _captureBuffer.Add(args.Buffer[offset + i]);
                }

                offset += copy;

                if (_captureBuffer.Count >= PcmFrameBytes)
                {
                    var frame = _captureBuffer.GetRange(0, PcmFrameBytes).ToArray();
                    _captureBuffer.RemoveRange(0, PcmFrameBytes);
                    SendRtpFrame(frame);
                }
            }
        }
    }

    private void SendRtpFrame(byte[] pcmFrame)
    {
        if (_udpClient == null || _remoteEndpoint == null)
        {
            return;
        }

        var encoded = new byte[FrameSamples];
        for (var i = 0; i < FrameSamples; i++)
        {
            // Each pair of bytes is one 16-bit sample and becomes one G.711 byte, so 320 PCM bytes
            // become a 160-byte payload.
            var sample = BitConverter.ToInt16(pcmFrame, i * 2);
            encoded[i] = _usePcmu
                ? MuLawEncoder.LinearToMuLawSample(sample)
                : ALawEncoder.LinearToALawSample(sample);
        }

        var packet = new byte[12 + encoded.Length];
        // 0x80 sets RTP version 2 with no padding, extension or CSRCs. Byte 1 holds the payload
        // type with the marker bit clear. Bytes 2–11 hold the sequence number, timestamp and SSRC
        // in big-endian order.
        packet[0] = 0x80;
        packet[1] = _payloadType;
        packet[2] = (byte)(_sequence >> 8);
        packet[3] = (byte)(_sequence & 0xFF);
        packet[4] = (byte)(_timestamp >> 24);
        packet[5] = (byte)(_timestamp >> 16);
        packet[6] = (byte)(_timestamp >> 8);
        packet[7] = (byte)(_timestamp & 0xFF);
        packet[8] = (byte)(_ssrc >> 24);
        packet[9] = (byte)(_ssrc >> 16);
        packet[10] = (byte)(_ssrc >> 8);
        packet[11] = (byte)(_ssrc & 0xFF);
        Buffer.BlockCopy(encoded, 0, packet, 12, encoded.Length);

        // Send errors are logged rather than thrown, so a single failed packet does not stop
        // capture.
        try
        {
            _udpClient.Send(packet, packet.Length, _remoteEndpoint);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[RtpAudioSession] Error al enviar RTP: {ex.Message}");
        }

        // Both counters advance even when the send failed. The ushort sequence wraps after 65535,
        // and the timestamp grows by 160 for each 20 ms frame.
        _sequence++;
        _timestamp += FrameSamples;
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        if (_udpClient == null || _waveProvider == null)
        {
            return;
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var result = await _udpClient.ReceiveAsync(cancellationToken);
                // The payload is taken as everything after a fixed 12-byte header, so a packet of
                // 12 bytes or fewer carries nothing to play.
                if (result.Buffer.Length <= 12)
                {
                    continue;
                }

                var source = result.RemoteEndPoint;
                if (_remoteLatched && !source.Equals(_remoteEndpoint))
                {
                    continue;
                }

                // The low seven bits of byte 1 are the payload type. Only 0 (PCMU) and 8 (PCMA)
                // are decoded, and the codec is chosen per packet rather than from the negotiated
                // type.
                var payloadType = result.Buffer[1] & 0x7F;
                if (payloadType is not 0 and not 8)
                {
                    continue;
                }

                // Before latching, only the address from the SDP is checked, not the port. The
                // first matching packet fixes the exact source endpoint, and later sends go there
                // too.
                if (!_remoteLatched)
                {
                    if (!source.Address.Equals(_remoteEndpoint?.Address))
                    {
                        continue;
                    }

                    _remoteEndpoint = source;
                    _remoteLatched = true;
                }

                var payloadLength = result.Buffer.Length - 12;
                // Each G.711 byte decodes to a 16-bit sample written low byte first, so the byte
                // count doubles.
                var pcm16 = new byte[payloadLength * 2];
                for (var i = 0; i < payloadLength; i++)
                {
                    var linear = payloadType == 0
                        ? MuLawDecoder.MuLawToLinearSample(result.Buffer[12 + i])
                        : ALawDecoder.ALawToLinearSample(result.Buffer[12 + i]);

                    pcm16[i * 2] = (byte)(linear & 0xFF);
                    pcm16[i * 2 + 1] = (byte)((linear >> 8) & 0xFF);
                }

                _waveProvider.AddSamples(pcm16, 0, pcm16.Length);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from StopInternal or a disposed socket ends the loop; any other
                // error is logged and receiving continues.
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[RtpAudioSession] Error al recibir RTP: {ex.Message}");
            }
        }
    }

    private void StopInternal()
    {
        // Cancelling first lets the pending ReceiveAsync finish before the socket is closed below.
        _receiveCts?.Cancel();

        if (_waveIn != null && _dataAvailableHandler != null)
        {
            _waveIn.DataAvailable -= _dataAvailableHandler;
            _waveIn.StopRecording();
        }

        _dataAvailableHandler = null;

        try
        {
            // Waits at most one second for the receive loop to exit before the socket is closed.
            _receiveTask?.Wait(TimeSpan.FromSeconds(1));
        }
        catch (AggregateException)
        {
            // Ignorar cancelación normal.
        }

        _receiveCts?.Dispose();
        _receiveCts = null;
        _receiveTask = null;

        _udpClient?.Close();
        _udpClient?.Dispose();
        _udpClient = null;

        // Taking the lock keeps this reset from interleaving with a capture callback that is still
        // copying bytes.
        lock (_captureBuffer)
        {
            _captureBuffer.Clear();
        }
    }

    public void Dispose()
    {
        StopInternal();
    }
}
