// Stands in for the SIPSorcery package, which no registry here serves: own code, written from
// SipManager's calls and the SIP message format of RFC 3261.
namespace SIPSorcery.SIP;

/// <summary>
/// Only sip is defined here, so ParseSIPURI throws FormatException for a sips URI. SIPSorcery's
/// enum also has sips, and its parser accepts such a URI.
/// </summary>
public enum SIPSchemesEnum
{
    sip
}

/// <summary>
/// scheme:user@host[:port] followed by any ;parameters and ?headers, kept as written.
/// </summary>
public class SIPURI
{
    private readonly string _paramsAndHeaders;

    public SIPURI(string? user, string host, string? paramsAndHeaders, SIPSchemesEnum scheme)
    {
        User = string.IsNullOrEmpty(user) ? null : user;
        Host = host;
        _paramsAndHeaders = paramsAndHeaders ?? string.Empty;
        Scheme = scheme;
    }

    public SIPSchemesEnum Scheme { get; }

    public string? User { get; }

    public string Host { get; }

    public static SIPURI ParseSIPURI(string uri)
    {
        var colon = uri.IndexOf(':');
        if (colon < 0 || !Enum.TryParse<SIPSchemesEnum>(uri[..colon].Trim(), true, out var scheme))
        {
            throw new FormatException($"Not a SIP URI: {uri}");
        }

        var rest = uri[(colon + 1)..].Trim();
        string? user = null;
        var at = rest.IndexOf('@');
        if (at >= 0)
        {
            user = rest[..at];
            rest = rest[(at + 1)..];
        }

        var end = rest.IndexOfAny([';', '?']);
        return end < 0
            ? new SIPURI(user, rest, null, scheme)
            : new SIPURI(user, rest[..end], rest[end..], scheme);
    }

    public override string ToString() =>
        $"{Scheme}:{(User is null ? string.Empty : User + "@")}{Host}{_paramsAndHeaders}";
}

/// <summary>
/// The ;name=value parameters of a header, in the order given.
/// </summary>
public class SIPParameters
{
    private readonly List<KeyValuePair<string, string?>> _items = [];

    internal static SIPParameters Parse(string? text)
    {
        var parameters = new SIPParameters();
        foreach (var item in SIPText.SplitOutside(text ?? string.Empty, ';'))
        {
            var equals = item.IndexOf('=');
            parameters._items.Add(equals < 0
                ? new(item, null)
                : new(item[..equals].Trim(), item[(equals + 1)..].Trim()));
        }

        return parameters;
    }

    internal string? Get(string name) =>
        _items.FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    internal void Set(string name, string? value)
    {
        var index = _items.FindIndex(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (value is null)
        {
            Remove(name);
        }
        else if (index >= 0)
        {
            _items[index] = new(name, value);
        }
        else
        {
            _items.Add(new(name, value));
        }
    }

    public void Remove(string name) =>
        _items.RemoveAll(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase));

    public override string ToString() =>
        string.Concat(_items.Select(p => p.Value is null ? $";{p.Key}" : $";{p.Key}={p.Value}"));
}

/// <summary>
/// A name-addr or addr-spec: an optional display name, the URI and the header's own parameters.
/// </summary>
public class SIPUserField
{
    public SIPUserField(string? name, SIPURI uri, string? paramsAndHeaders)
    {
        Name = string.IsNullOrWhiteSpace(name) ? null : name;
        URI = uri;
        Parameters = SIPParameters.Parse(paramsAndHeaders);
    }

    public string? Name { get; }

    public SIPURI URI { get; set; }

    internal SIPParameters Parameters { get; }

    internal static SIPUserField Parse(string text)
    {
        text = text.Trim();
        string? name = null;
        if (text.StartsWith('"'))
        {
            var closingQuote = text.IndexOf('"', 1);
            name = text[1..closingQuote];
            text = text[(closingQuote + 1)..].Trim();
        }

        var open = text.IndexOf('<');
        if (open >= 0)
        {
            var close = text.IndexOf('>', open);
            name ??= text[..open].Trim();
            return new SIPUserField(name, SIPURI.ParseSIPURI(text[(open + 1)..close]), text[(close + 1)..]);
        }

        // Without angle brackets the parameters after the URI belong to the header.
        var semicolon = text.IndexOf(';');
        return semicolon < 0
            ? new SIPUserField(name, SIPURI.ParseSIPURI(text), null)
            : new SIPUserField(name, SIPURI.ParseSIPURI(text[..semicolon]), text[semicolon..]);
    }

    public override string ToString() =>
        $"{(Name is null ? string.Empty : $"\"{Name}\" ")}<{URI}>{Parameters}";
}

internal static class SIPText
{
    /// <summary>
    /// Splits on the separator where it stands outside quotes and angle brackets, dropping empty
    /// pieces.
    /// </summary>
    internal static IEnumerable<string> SplitOutside(string text, char separator)
    {
        var inQuotes = false;
        var inBrackets = false;
        var start = 0;
        for (var i = 0; i <= text.Length; i++)
        {
            if (i < text.Length)
            {
                var c = text[i];
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (!inQuotes && (c == '<' || c == '>'))
                {
                    inBrackets = c == '<';
                }

                if (c != separator || inQuotes || inBrackets)
                {
                    continue;
                }
            }

            var piece = text[start..i].Trim();
            if (piece.Length > 0)
            {
                yield return piece;
            }

            start = i + 1;
        }
    }
}
