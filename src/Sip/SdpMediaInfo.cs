/*
 * Reads the connection address, audio port and payload type numbers from an SDP body, and picks a
 * G.711 codec that both sides allow. Parse returns null unless it finds an "IN IP4" connection
 * line with a parsable address and a positive audio port.
 */
using System.Net;

namespace SoltaDor.Sip;

public sealed class SdpMediaInfo
{
    public string Ip { get; }

    public int Port { get; }

    public IReadOnlyList<int> PayloadTypes { get; }

    private SdpMediaInfo(string ip, int port, IReadOnlyList<int> payloadTypes)
    {
        Ip = ip;
        Port = port;
        PayloadTypes = payloadTypes;
    }

    public static SdpMediaInfo? Parse(string? sdp)
    {
        if (string.IsNullOrWhiteSpace(sdp))
        {
            return null;
        }

        string? ip = null;
        int? port = null;
        var payloadTypes = new List<int>();

        // Later c= or m=audio lines overwrite the address and port, but payload types from every
        // m=audio line accumulate; session-level and media-level c= lines are treated alike.
        foreach (var line in sdp.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("c=IN IP4 ", StringComparison.OrdinalIgnoreCase))
            {
                // Drops the 9-character prefix "c=IN IP4 " and keeps the rest of the line as the
                // address.
                ip = trimmed[9..].Trim();
            }
            else if (trimmed.StartsWith("m=audio ", StringComparison.OrdinalIgnoreCase))
            {
                var parts = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && int.TryParse(parts[1], out var parsedPort))
                {
                    port = parsedPort;
                }

                // Fields after the port and protocol are payload types: "m=audio 4000 RTP/AVP 0 8
                // 101" gives port 4000 and types 0, 8 and 101, and non-numeric fields are skipped.
                for (var i = 3; i < parts.Length; i++)
                {
                    if (int.TryParse(parts[i], out var pt))
                    {
                        payloadTypes.Add(pt);
                    }
                }
            }
        }

        if (string.IsNullOrWhiteSpace(ip) || port is null or <= 0)
        {
            return null;
        }

        if (!IPAddress.TryParse(ip, out _))
        {
            return null;
        }

        return new SdpMediaInfo(ip, port.Value, payloadTypes);
    }

    /// <summary>
    /// Elige PCMU si está disponible; en caso contrario PCMA.
    /// </summary>
    public static (byte PayloadType, bool UsePcmu)? NegotiateCodec(
        SdpMediaInfo remote,
        IReadOnlyList<string> enabledCodecs)
    {
        var preference = new[]
        {
            ("PCMU", (byte)0, true),
            ("PCMA", (byte)8, false)
        };

        // PCMU is tried before PCMA. A codec is chosen only if it appears in enabledCodecs, in any
        // case, and the remote offered its static type; otherwise the result is null.
        foreach (var (name, pt, isPcmu) in preference)
        {
            if (!enabledCodecs.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            if (remote.PayloadTypes.Contains(pt))
            {
                return (pt, isPcmu);
            }
        }

        return null;
    }
}
