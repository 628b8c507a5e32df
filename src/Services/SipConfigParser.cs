/*
 * Checks the SIP settings sent by the page and turns them into connection credentials.
 * ParseConfigJson reads the JSON object into a SipAgentConfig. TryParse requires extension,
 * password and domain, reduces domain and proxy to bare hosts, and falls back to the domain when
 * no proxy is given. It refuses a proxy that is a private IPv4 address. Failures return false with
 * a Spanish message instead of throwing.
 */
using System.Net;
using System.Text.Json;

namespace SoltaDor.Services;

public sealed class SipAgentConfig
{
    public string? Extension { get; init; }
    public string? Password { get; init; }
    public string? Domain { get; init; }
    public string? Proxy { get; init; }
}

public sealed class ParsedSipCredentials
{
    public required string Username { get; init; }
    public required string Password { get; init; }
    public required string Domain { get; init; }
    public required string Proxy { get; init; }
}

public static class SipConfigParser
{
    public static bool TryParse(SipAgentConfig? config, out ParsedSipCredentials credentials, out string error)
    {
        credentials = null!;
        error = string.Empty;

        if (config is null)
        {
            error = "No hay configuración SIP para este agente.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(config.Extension)
            || string.IsNullOrWhiteSpace(config.Password)
            || string.IsNullOrWhiteSpace(config.Domain))
        {
            error = "Configuración SIP incompleta (extensión, contraseña o dominio).";
            return false;
        }

        var domain = NormalizeSipHost(config.Domain);
        // A blank proxy means the domain also serves as the proxy.
        var proxy = string.IsNullOrWhiteSpace(config.Proxy) ? domain : NormalizeSipHost(config.Proxy);

        // Soporte opcional para valores tipo usuario@host en Dominio SIP.
        if (domain.Contains('@', StringComparison.Ordinal))
        {
            // Splits at the first @: the left part is the domain, and the right part is the proxy
            // unless a proxy was given. E.g. "pbx@" survives normalization unchanged and gives
            // domain "pbx" with proxy "pbx".
            var parts = domain.Split('@', 2, StringSplitOptions.TrimEntries);
            domain = parts[0];
            proxy = string.IsNullOrWhiteSpace(config.Proxy)
                ? (string.IsNullOrWhiteSpace(parts[1]) ? domain : NormalizeSipHost(parts[1]))
                : NormalizeSipHost(config.Proxy);
        }

        if (string.IsNullOrWhiteSpace(domain))
        {
            error = "El dominio SIP no es válido.";
            return false;
        }

        // Catches a proxy that normalized to empty, such as "sip:".
        if (string.IsNullOrWhiteSpace(proxy))
        {
            proxy = domain;
        }

        // Only the proxy is checked, and only when it is a literal IPv4 address; host names and
        // IPv6 addresses pass.
        if (IsPrivateHost(proxy))
        {
            error = "El servidor SIP no puede ser una IP privada (10.x, 172.16-31.x, 192.168.x). Use 203.0.113.10.";
            return false;
        }

        // The extension is trimmed, but the password is kept exactly as sent, spaces included.
        credentials = new ParsedSipCredentials
        {
            Username = config.Extension.Trim(),
            Password = config.Password,
            Domain = domain,
            Proxy = proxy
        };
        return true;
    }

    internal static string NormalizeSipHost(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        // sip:host o sip://host
        if (normalized.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[4..];
        }

        // Si viene como URL, tomar solo host.
        foreach (var prefix in new[] { "https://", "http://", "//" })
        {
            if (normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized[prefix.Length..];
                break;
            }
        }

        // Cortar ruta/query si viene como host/path.
        var slashOrQuery = normalized.IndexOfAny(['/', '?', '#']);
        if (slashOrQuery >= 0)
        {
            normalized = normalized[..slashOrQuery];
        }

        // Quitar usuario y puerto si vienen en el dominio (usuario@host:5060 -> host).
        var at = normalized.LastIndexOf('@');
        // An @ at the very end is left in place, because nothing follows it.
        if (at >= 0 && at < normalized.Length - 1)
        {
            normalized = normalized[(at + 1)..];
        }

        var colon = normalized.LastIndexOf(':');
        // The port is cut only when there is exactly one colon that is not at the start, so an
        // IPv6 literal keeps all its colons.
        if (colon > 0 && normalized.IndexOf(':') == colon)
        {
            normalized = normalized[..colon];
        }

        return normalized.Trim();
    }

    private static bool IsPrivateHost(string host)
    {
        if (!IPAddress.TryParse(host, out var ip))
        {
            return false;
        }

        if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            return false;
        }

        var bytes = ip.GetAddressBytes();
        return bytes[0] == 10
            || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
            || (bytes[0] == 192 && bytes[1] == 168);
    }

    /// <summary>
    /// Missing properties give null fields. A present but non-string, non-null value makes
    /// GetString throw, which HandleWebMessage reports.
    /// </summary>
    public static SipAgentConfig? ParseConfigJson(JsonElement configElement)
    {
        if (configElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return new SipAgentConfig
        {
            Extension = configElement.TryGetProperty("extension", out var ext) ? ext.GetString() : null,
            Password = configElement.TryGetProperty("password", out var pass) ? pass.GetString() : null,
            Domain = configElement.TryGetProperty("domain", out var dom) ? dom.GetString() : null,
            Proxy = configElement.TryGetProperty("proxy", out var proxy) ? proxy.GetString() : null
        };
    }
}
