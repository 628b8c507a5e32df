/*
 * Finds the machine's public IPv4 address by sending a STUN Binding Request over UDP and reading
 * the mapped address from the reply. DiscoverPublicIpAsync tries two Google STUN servers in order
 * and logs each failure to the console. It returns the first address found, or null when neither
 * server answers with one.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace SoltaDor.Sip;

internal static class StunClient
{
    /// <summary>
    /// The request header carries these bytes, and the same bytes XOR-decode the returned address.
    /// </summary>
    private const uint MagicCookie = 0x2112A442;

    public static async Task<string?> DiscoverPublicIpAsync(int timeoutMs = 3000)
    {
        var servers = new[]
        {
            ("stun.l.google.com", 19302),
            ("stun1.l.google.com", 19302)
        };

        foreach (var (host, port) in servers)
        {
            try
            {
                // A timeout, DNS or socket error throws and moves on to the next server, as does a
                // null result.
                var ip = await TryStunBindingAsync(host, port, timeoutMs);
                if (!string.IsNullOrWhiteSpace(ip))
                {
                    Console.WriteLine($"[StunClient] IP pública descubierta vía {host}: {ip}");
                    return ip;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[StunClient] Falló STUN en {host}:{port}: {ex.Message}");
            }
        }

        return null;
    }

    private static async Task<string?> TryStunBindingAsync(string host, int port, int timeoutMs)
    {
        var addresses = await Dns.GetHostAddressesAsync(host);
        // Only IPv4 is tried, which matches the parser accepting four-byte addresses only.
        var ipv4 = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        if (ipv4 is null)
        {
            return null;
        }

        using var client = new UdpClient();
        var transactionId = new byte[12];
        // A random 12-byte transaction ID completes the 20-byte header.
        RandomNumberGenerator.Fill(transactionId);

        var request = new byte[20];
        // Message type: Binding Request (0x0001)
        request[0] = 0x00;
        request[1] = 0x01;
        // Message length: 0
        request[2] = 0x00;
        request[3] = 0x00;
        // Magic cookie
        request[4] = 0x21;
        request[5] = 0x12;
        request[6] = 0xA4;
        request[7] = 0x42;
        Array.Copy(transactionId, 0, request, 8, 12);

        var endpoint = new IPEndPoint(ipv4, port);
        await client.SendAsync(request, request.Length, endpoint);

        using var cts = new CancellationTokenSource(timeoutMs);
        // The token cancels the wait after timeoutMs and throws, which lands in the caller's
        // catch.
        var response = await client.ReceiveAsync(cts.Token);
        return ParseMappedAddress(response.Buffer);
    }

    /// <summary>
    /// Walks the attributes after the 20-byte header; each has a 2-byte type, a 2-byte length, and
    /// a value padded to a multiple of 4. The first IPv4 XOR-MAPPED-ADDRESS or MAPPED-ADDRESS wins,
    /// and an IPv6 one ends the search with null.
    /// </summary>
    private static string? ParseMappedAddress(byte[] response)
    {
        if (response.Length < 20)
        {
            return null;
        }

        var offset = 20;
        while (offset + 4 <= response.Length)
        {
            var attrType = (response[offset] << 8) | response[offset + 1];
            var attrLength = (response[offset + 2] << 8) | response[offset + 3];
            offset += 4;

            // A length running past the buffer stops the walk rather than reading out of bounds.
            if (offset + attrLength > response.Length)
            {
                break;
            }

            // XOR-MAPPED-ADDRESS (0x0020) or MAPPED-ADDRESS (0x0001)
            if (attrType == 0x0020 && attrLength >= 8)
            {
                // The value is a reserved byte, a family byte (1 is IPv4), a 2-byte port and the
                // address; the port is not read.
                var family = response[offset + 1];
                if (family != 0x01)
                {
                    return null;
                }

                var xorAddr = new byte[4];
                // Each address byte is XORed with the matching cookie byte, most significant
                // first.
                xorAddr[0] = (byte)(response[offset + 4] ^ 0x21);
                xorAddr[1] = (byte)(response[offset + 5] ^ 0x12);
                xorAddr[2] = (byte)(response[offset + 6] ^ 0xA4);
                xorAddr[3] = (byte)(response[offset + 7] ^ 0x42);
                return new IPAddress(xorAddr).ToString();
            }

            if (attrType == 0x0001 && attrLength >= 8)
            {
                var family = response[offset + 1];
                if (family != 0x01)
                {
                    return null;
                }

                var addr = new byte[4];
                Array.Copy(response, offset + 4, addr, 0, 4);
                return new IPAddress(addr).ToString();
            }

            offset += attrLength;
            // Values are padded to 4 bytes: a 5-byte value adds 3 padding bytes, so the offset
            // moves 8 past the value start.
            var pad = attrLength % 4;
            if (pad != 0)
            {
                offset += 4 - pad;
            }
        }

        return null;
    }
}
