/*
 * Turns what a user types (a bare name, a host or a full URL) into a TenantInstance with an HTTPS
 * base URL, or a Spanish error message. The host is extracted, lowercased and stripped of trailing
 * dots. A bare name then gets the default suffix, and the first label must match a DNS-label
 * pattern before anything is returned.
 */
using System.Text.RegularExpressions;
using SoltaDor.Models;

namespace SoltaDor.Services;

public static class InstanceResolver
{
    private const string DefaultDomainSuffix = "cymetor.com";

    /// <summary>
    /// One DNS-style label of 1 to 63 lowercase letters, digits or hyphens, not starting or ending
    /// with a hyphen.
    /// </summary>
    private static readonly Regex InstanceNamePattern = new(
        "^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool TryResolve(string? input, out TenantInstance? instance, out string error)
    {
        instance = null;
        error = string.Empty;

        var raw = (input ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            error = "Ingresa una instancia, por ejemplo demo.cymetor.com";
            return false;
        }

        // Backslashes become slashes so that "demo\x" is cut at the path just like "demo/x".
        raw = raw.Replace('\\', '/');

        string host;
        if (raw.Contains("://", StringComparison.Ordinal))
        {
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri))
            {
                error = "La URL de la instancia no es válida.";
                return false;
            }

            // Only the host is kept, so the URL's scheme, port and path are dropped; BaseUrl is
            // always rebuilt as https.
            host = uri.Host;
        }
        else
        {
            var slashIndex = raw.IndexOf('/');
            // Without a scheme, everything from the first slash on is dropped, e.g.
            // "demo.cymetor.com/agente" gives "demo.cymetor.com".
            host = slashIndex >= 0 ? raw[..slashIndex] : raw;
        }

        // Removing the trailing dot makes "demo." resolve as the bare name "demo".
        host = host.Trim().TrimEnd('.').ToLowerInvariant();

        if (string.IsNullOrWhiteSpace(host))
        {
            error = "La instancia no es válida.";
            return false;
        }

        string instanceName;
        string resolvedHost;

        // A dotted host is used as given and its first label is the instance name, so
        // "demo.example.org" keeps its own domain; a bare name gets the default suffix, e.g.
        // "demo" becomes "demo.cymetor.com".
        if (host.Contains('.'))
        {
            resolvedHost = host;
            instanceName = host.Split('.')[0];
        }
        else
        {
            instanceName = host;
            resolvedHost = $"{instanceName}.{DefaultDomainSuffix}";
        }

        if (!InstanceNamePattern.IsMatch(instanceName))
        {
            error = "El nombre de instancia solo puede contener letras, números y guiones.";
            return false;
        }

        instance = new TenantInstance
        {
            InstanceName = instanceName,
            Host = resolvedHost,
            BaseUrl = $"https://{resolvedHost}"
        };

        return true;
    }
}
