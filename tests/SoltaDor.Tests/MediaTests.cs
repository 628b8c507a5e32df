/*
 * Checks two network pieces over real loopback UDP sockets. First, an RtpAudioSession fed
 * hand-built RTP packets must decode PCMU and PCMA into a BufferedWaveProvider, but only packets
 * from the address the SDP names and only for those payload types. Second, StunClient's private
 * binding routine, called by reflection against a local responder, must read the mapped address
 * from either a XOR-MAPPED-ADDRESS or a MAPPED-ADDRESS attribute.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using NAudio.Codecs;
using NAudio.Wave;
using SoltaDor.Sip;
using Xunit;

namespace SoltaDor.Tests;

public class CallAudioTests
{
    /// <summary>
    /// Builds a 12-byte RTP header followed by the payload. The first byte, 0x80, means version 2
    /// with no padding, extension or CSRCs. The second byte is the payload type with the marker
    /// clear, then come sequence number 1, timestamp 160 and a fixed SSRC.
    /// </summary>
    private static byte[] Rtp(byte payloadType, params byte[] payload) =>
        [0x80, payloadType, 0, 1, 0, 0, 0, 160, 1, 2, 3, 4, .. payload];

    private static async Task<short[]> ReadSamples(BufferedWaveProvider provider, int count)
    {
        // Polls every 20 ms, up to 100 times (about 2 s), until count 16-bit samples are buffered.
        // It then reads exactly that many and rebuilds them two bytes at a time in the machine's
        // byte order.
        for (var i = 0; i < 100 && provider.BufferedBytes < count * 2; i++)
        {
            await Task.Delay(20);
        }

        var bytes = new byte[count * 2];
        Assert.Equal(bytes.Length, provider.Read(bytes, 0, bytes.Length));
        return Enumerable.Range(0, count).Select(i => BitConverter.ToInt16(bytes, i * 2)).ToArray();
    }

    [Fact]
    public async Task DecodesPcmuAndPcmaFromTheFirstSourceAtTheSdpAddressOnly()
    {
        using var farEnd = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var stranger = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
        var farPort = ((IPEndPoint)farEnd.Client.LocalEndPoint!).Port;
        var localPort = RtpAudioSession.FindAvailablePort(42000);
        // ReadFully = false keeps Read from padding with silence. Both the length assertion in
        // ReadSamples and the final BufferedBytes check rely on that.
        var provider = new BufferedWaveProvider(new WaveFormat(8000, 16, 1)) { ReadFully = false };

        using var session = new RtpAudioSession();
        session.Start(localPort, SdpMediaInfo.Parse(Message.Sdp("127.0.0.1", farPort))!, 0, true, new WaveInEvent(), provider, muted: true);
        var local = new IPEndPoint(IPAddress.Loopback, localPort);

        // Only a sender at the address that the SDP names is latched onto.
        stranger.Send(Rtp(0, 0x10), local);
        // The delay lets the stranger's packet arrive first, so a session that latched onto the
        // first sender would be caught.
        await Task.Delay(100);
        farEnd.Send(Rtp(0, 0x00, 0xFF, 0x80), local);
        Assert.Equal(new[] { MuLawDecoder.MuLawToLinearSample(0x00), MuLawDecoder.MuLawToLinearSample(0xFF), MuLawDecoder.MuLawToLinearSample(0x80) },
            await ReadSamples(provider, 3));

        // After latching, a second packet from the stranger and a payload-type 101 packet from the
        // far end must add nothing. Only the two PCMA samples may reach the buffer.
        stranger.Send(Rtp(0, 0x10), local);
        farEnd.Send(Rtp(101, 0x01), local);
        farEnd.Send(Rtp(8, 0xD5, 0x2A), local);
        Assert.Equal(new[] { ALawDecoder.ALawToLinearSample(0xD5), ALawDecoder.ALawToLinearSample(0x2A) }, await ReadSamples(provider, 2));
        // The extra wait gives any samples from the ignored packets time to show up in
        // BufferedBytes.
        await Task.Delay(100);
        Assert.Equal(0, provider.BufferedBytes);
    }
}

public class StunTests
{
    /// <summary>
    /// Answers the client's one Binding request with a success response (type 0x0101). The response
    /// echoes bytes 4 to 20 of the request, the magic cookie and the 12-byte transaction ID. A
    /// padded SOFTWARE attribute comes ahead of the attribute under test, so the parser must skip
    /// an unknown attribute and its padding. The attribute builder is given the 4 cookie bytes to
    /// XOR with.
    /// </summary>
    private static async Task<string?> Discover(Func<byte[], byte[]> attribute)
    {
        using var responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var binding = typeof(StunClient).GetMethod("TryStunBindingAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
        var result = (Task<string?>)binding.Invoke(null, ["127.0.0.1", ((IPEndPoint)responder.Client.LocalEndPoint!).Port, 3000])!;

        var request = await responder.ReceiveAsync();
        // A Binding request (type 0x0001) with no attributes (length 0), followed by the RFC 5389
        // magic cookie.
        Assert.Equal(new byte[] { 0x00, 0x01, 0x00, 0x00, 0x21, 0x12, 0xA4, 0x42 }, request.Buffer[..8]);
        // A SOFTWARE attribute of 5 bytes, padded to 8, comes first.
        byte[] attributes = [0x80, 0x22, 0x00, 0x05, (byte)'s', (byte)'t', (byte)'u', (byte)'n', (byte)'!', 0, 0, 0, .. attribute(request.Buffer[4..8])];
        // The message length fits in one byte because the attributes stay under 256 bytes.
        byte[] reply = [0x01, 0x01, 0x00, (byte)attributes.Length, .. request.Buffer[4..20], .. attributes];
        await responder.SendAsync(reply, request.RemoteEndPoint);
        return await result;
    }

    [Fact]
    public async Task ReadsXorMappedAndMappedAddresses()
    {
        byte[] address = [203, 0, 113, 45];
        Assert.Equal("203.0.113.45", await Discover(cookie =>
            [0x00, 0x20, 0x00, 0x08, 0x00, 0x01, 0x33, 0x44, .. address.Select((b, i) => (byte)(b ^ cookie[i]))]));
        // MAPPED-ADDRESS (0x0001) carries the address bytes as they are, without XOR.
        Assert.Equal("203.0.113.45", await Discover(_ => [0x00, 0x01, 0x00, 0x08, 0x00, 0x01, 0x13, 0xC4, .. address]));
    }
}
