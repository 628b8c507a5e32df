/*
 * Fake SIP endpoints for tests over UDP. SipPeer binds a fresh loopback address on port 5060, and
 * a background task queues every datagram as a SipMessage. Tests pull those messages with Expect,
 * answer them with Reply, or start requests with Send and Message.Request. Phone builds a
 * SipManager pointed at the peer's address and records each event as a string that WaitFor polls
 * for. The peer learns the phone's endpoint from the first message Expect reads, so Send without a
 * target needs an Expect call first.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using SoltaDor.Sip;
using Xunit;

namespace SoltaDor.Tests;

public sealed record SipMessage(string Text, IPEndPoint From)
{
    public string StartLine => Text[..Text.IndexOf("\r\n", StringComparison.Ordinal)];

    public string Body => Text[(Text.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4)..];

    public string Header(string name)
    {
        // Multiline makes ^ match at each line start, and the lazy capture before an optional \r
        // keeps the CR out of the value, so "Call-ID: abc\r\n" yields "abc". Only the first
        // matching line is used, and an absent header gives an empty string.
        var match = Regex.Match(Text, $@"^{Regex.Escape(name)}:[ \t]*(.*?)\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : string.Empty;
    }
}

/// <summary>
/// A registrar and PBX on a loopback address's port 5060, where SipManager sends; it answers what
/// each test tells it to, from the request's own Via, From, To, Call-ID and CSeq.
/// </summary>
public sealed class SipPeer : IDisposable
{
    /// <summary>
    /// Increment returns 21 for the first peer, then 22 and so on. Each peer in the process
    /// therefore gets its own loopback address and can bind port 5060 without clashing.
    /// </summary>
    private static int _nextAddress = 20;
    private readonly UdpClient _udp;
    private readonly Channel<SipMessage> _received = Channel.CreateUnbounded<SipMessage>();

    public SipPeer()
    {
        Address = $"127.0.0.{Interlocked.Increment(ref _nextAddress)}";
        _udp = new UdpClient(new IPEndPoint(IPAddress.Parse(Address), 5060));
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    // The loop ends only when Dispose closes the socket, which surfaces as the
                    // ObjectDisposedException caught below.
                    var result = await _udp.ReceiveAsync();
                    await _received.Writer.WriteAsync(new SipMessage(Encoding.UTF8.GetString(result.Buffer), result.RemoteEndPoint));
                }
            }
            catch (ObjectDisposedException)
            {
            }
        });
    }

    public string Address { get; }

    /// <summary>Where the phone sends from, learnt from its first message.</summary>
    public IPEndPoint? Phone { get; private set; }

    /// <summary>The next message whose start line begins with the given text; others are passed over.</summary>
    public async Task<SipMessage> Expect(string startLine)
    {
        // The five seconds cover the whole search, including skipped messages. On timeout,
        // ReadAsync throws OperationCanceledException and fails the test.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        while (true)
        {
            var message = await _received.Reader.ReadAsync(timeout.Token);
            // Phone is set from the first message read, even one that is then passed over.
            Phone ??= message.From;
            if (message.StartLine.StartsWith(startLine, StringComparison.Ordinal))
            {
                return message;
            }
        }
    }

    public void Send(string text, IPEndPoint? to = null)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // Phone! assumes Expect has already seen a message when no target is given.
        _udp.Send(bytes, bytes.Length, to ?? Phone!);
    }

    public void Reply(SipMessage request, string status, string extraHeaders = "", string body = "", string? toTag = "peer")
    {
        var sb = new StringBuilder($"SIP/2.0 {status}\r\n");
        // Only the header block is scanned. Headers other than Via, From, Call-ID, CSeq and To are
        // dropped from the reply.
        foreach (var line in request.Text[..request.Text.IndexOf("\r\n\r\n", StringComparison.Ordinal)].Split("\r\n"))
        {
            if (Regex.IsMatch(line, "^(Via|From|Call-ID|CSeq):", RegexOptions.IgnoreCase))
            {
                sb.Append(line).Append("\r\n");
            }
            else if (line.StartsWith("To:", StringComparison.OrdinalIgnoreCase))
            {
                // A tag is added only when To lacks one and toTag is not null. For example, "To:
                // <sip:1001@x>" becomes "To: <sip:1001@x>;tag=peer".
                sb.Append(line.Contains(";tag=") || toTag is null ? line : $"{line};tag={toTag}").Append("\r\n");
            }
        }

        // extraHeaders is placed straight before Content-Length, so each of its lines must end in
        // \r\n.
        Send(sb.Append(extraHeaders).Append(Message.Tail(body)).ToString(), request.From);
    }

    /// <summary>
    /// Sends OPTIONS and waits for its 200: the phone reads its socket in order, so whatever the
    /// peer sent before has been handled by then.
    /// </summary>
    public async Task Sync()
    {
        var callId = Guid.NewGuid().ToString("N");
        Send(Message.Request("OPTIONS", "sip:1001@127.0.0.1", callId, 1, ""));
        // Other 200 responses read here are consumed and lost; the loop stops only at the one
        // carrying this OPTIONS' Call-ID.
        while ((await Expect("SIP/2.0 200")).Header("Call-ID") != callId)
        {
        }
    }

    public void Dispose() => _udp.Dispose();
}

public static class Message
{
    public static string Sdp(string ip, int port) =>
        $"v=0\r\no=- 1 1 IN IP4 {ip}\r\ns=-\r\nc=IN IP4 {ip}\r\nt=0 0\r\nm=audio {port} RTP/AVP 0 8\r\n";

    public static string Tail(string body) =>
        (body.Length > 0 ? "Content-Type: application/sdp\r\n" : "") + $"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}";

    public static string Request(string method, string uri, string callId, int cseq, string body, string from = "<sip:pbx@example.org>;tag=pbx1", string to = "<sip:1001@example.org>") =>
        $"{method} {uri} SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.1:5060;branch=z9hG4bK{callId}{cseq}{method}\r\nFrom: {from}\r\nTo: {to}\r\n" +
        $"Call-ID: {callId}\r\nCSeq: {cseq} {method}\r\nMax-Forwards: 70\r\n{Tail(body)}";
}

/// <summary>
/// A SipManager made as SipBridgeService makes it, with every event it raises written down.
/// </summary>
public sealed class Phone : IDisposable
{
    private readonly ConcurrentQueue<string> _events = new();

    public Phone(SipPeer peer, string domain = "example.org")
    {
        // The parse error becomes the assertion message, so a bad config fails the test with its
        // reason.
        Assert.True(SoltaDor.Services.SipConfigParser.TryParse(
            new SoltaDor.Services.SipAgentConfig { Extension = "1001", Password = "secret", Domain = domain, Proxy = peer.Address },
            out var credentials, out var error), error);
        Manager = new SipManager(credentials.Username, credentials.Password, credentials.Proxy, credentials.Domain, ["PCMA", "PCMU"]);
        // A bool formats as "True" or "False", so tests wait for strings such as
        // "registered:True".
        Manager.OnRegistrationStateChanged += registered => _events.Enqueue($"registered:{registered}");
        Manager.OnCallStateChanged += inCall => _events.Enqueue($"call:{inCall}");
        Manager.OnStatusMessage += message => _events.Enqueue($"status:{message}");
        Manager.OnCallLog += message => _events.Enqueue($"log:{message}");
        Manager.OnIncomingCall += info => _events.Enqueue($"incoming:{info.CallerId}|{info.DisplayName}");
        Manager.OnIncomingCallCancelled += () => _events.Enqueue("incoming-cancelled");
    }

    public SipManager Manager { get; }

    public bool Has(string item) => _events.Contains(item);

    public void Clear() => _events.Clear();

    public async Task WaitFor(string item)
    {
        // The loop polls up to 100 times at 50 ms, about five seconds, before the final assert
        // lists every event recorded so far.
        for (var i = 0; i < 100 && !Has(item); i++)
        {
            await Task.Delay(50);
        }

        Assert.True(Has(item), $"'{item}' not among: {string.Join(" / ", _events)}");
    }

    public void Dispose() => Manager.Dispose();
}
