// Stands in for the SIPSorcery package, which no registry here serves: own code, written from
// SipManager's calls and the SIP message format of RFC 3261.
using System.Text;

namespace SIPSorcery.SIP;

/// <summary>
/// What From and To share: a name-addr whose tag parameter marks the dialogue.
/// </summary>
public abstract class SIPTaggedHeader
{
    protected SIPTaggedHeader(SIPUserField field) => Field = field;

    internal SIPUserField Field { get; }

    protected string? Tag
    {
        get => Field.Parameters.Get("tag");
        set => Field.Parameters.Set("tag", value);
    }

    public override string ToString() => Field.ToString();
}

public class SIPFromHeader : SIPTaggedHeader
{
    public SIPFromHeader(string? fromName, SIPURI fromURI, string? fromTag)
        : this(new SIPUserField(fromName, fromURI, null))
    {
        FromTag = fromTag;
    }

    internal SIPFromHeader(SIPUserField field) : base(field)
    {
    }

    public string? FromName => Field.Name;

    public SIPURI FromURI => Field.URI;

    public string? FromTag { get => Tag; set => Tag = value; }
}

public class SIPToHeader : SIPTaggedHeader
{
    public SIPToHeader(string? toName, SIPURI toURI, string? toTag)
        : this(new SIPUserField(toName, toURI, null))
    {
        ToTag = toTag;
    }

    internal SIPToHeader(SIPUserField field) : base(field)
    {
    }

    public string? ToName => Field.Name;

    public SIPURI ToURI => Field.URI;

    public string? ToTag { get => Tag; set => Tag = value; }
}

public class SIPContactHeader
{
    private readonly SIPUserField _field;

    public SIPContactHeader(SIPUserField contact) => _field = contact;

    public SIPURI ContactURI
    {
        get => _field.URI;
        set => _field.URI = value;
    }

    /// <summary>The contact's expires parameter in seconds, or -1 when it has none.</summary>
    public int Expires => int.TryParse(_field.Parameters.Get("expires"), out var expires) ? expires : -1;

    public override string ToString() => _field.ToString();
}

/// <summary>
/// One Via: protocol (SIP/2.0/UDP), sent-by host and port, and parameters such as branch and rport.
/// </summary>
public class SIPViaHeader
{
    private readonly string _protocol;

    internal SIPViaHeader(string protocol, string host, int port, string? parameters)
    {
        _protocol = protocol;
        Host = host;
        Port = port;
        ViaParameters = SIPParameters.Parse(parameters);
    }

    public string Host { get; set; }

    /// <summary>-1 when the sent-by has no port.</summary>
    public int Port { get; set; }

    public string ContactAddress => Port >= 0 ? $"{Host}:{Port}" : Host;

    public SIPParameters ViaParameters { get; }

    internal static SIPViaHeader Parse(string text)
    {
        text = text.Trim();
        var space = text.IndexOfAny([' ', '\t']);
        var rest = text[space..].Trim();
        var semicolon = rest.IndexOf(';');
        var sentBy = semicolon < 0 ? rest : rest[..semicolon].Trim();
        var port = -1;
        var colon = sentBy.LastIndexOf(':');
        if (colon > sentBy.LastIndexOf(']') && int.TryParse(sentBy[(colon + 1)..], out var parsedPort))
        {
            port = parsedPort;
            sentBy = sentBy[..colon];
        }

        return new SIPViaHeader(text[..space], sentBy, port, semicolon < 0 ? null : rest[semicolon..]);
    }

    public override string ToString() => $"{_protocol} {ContactAddress}{ViaParameters}";
}

public class SIPViaSet
{
    internal List<SIPViaHeader> Vias { get; } = [];

    public SIPViaHeader? TopViaHeader => Vias.FirstOrDefault();
}

/// <summary>
/// The headers of a request or response. Those without a property of their own are kept, with
/// their names as written, in the order read.
/// </summary>
public class SIPHeader
{
    private static readonly Dictionary<string, string> CompactNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["v"] = "via", ["t"] = "to", ["f"] = "from", ["i"] = "call-id", ["m"] = "contact",
        ["c"] = "content-type", ["l"] = "content-length"
    };

    /// <summary>
    /// Headers with no property in this stub are kept here only as name and value. This includes
    /// the authentication headers, which SIPSorcery's SIPHeader parses into typed properties of
    /// their own. They are written back as they were read.
    /// </summary>
    private readonly List<(string Name, string Value)> _otherHeaders = [];

    public SIPViaSet Vias { get; set; } = new();
    public SIPToHeader? To { get; set; }
    public SIPFromHeader? From { get; set; }
    public string? CallId { get; set; }
    public int CSeq { get; set; }
    public SIPMethodsEnum CSeqMethod { get; set; }
    public List<SIPContactHeader> Contact { get; set; } = [];
    /// <summary>-1 when absent, as is Expires.</summary>
    public int MaxForwards { get; set; } = -1;
    public int Expires { get; set; } = -1;
    public string? UserAgent { get; set; }
    public string? Allow { get; set; }
    public string? ContentType { get; set; }
    public int ContentLength { get; set; }

    /// <summary>
    /// Splits a message into its start line, headers (folded lines joined) and the body after the
    /// blank line.
    /// </summary>
    internal static (string StartLine, SIPHeader Header, string Body) ParseMessage(string text)
    {
        text = text.TrimStart();
        var blank = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var separatorLength = 4;
        if (blank < 0)
        {
            blank = text.IndexOf("\n\n", StringComparison.Ordinal);
            separatorLength = 2;
        }

        var lines = new List<string>();
        foreach (var raw in (blank < 0 ? text : text[..blank]).Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length > 0 && char.IsWhiteSpace(line[0]) && lines.Count > 1)
            {
                lines[^1] += " " + line.Trim();
            }
            else if (line.Length > 0)
            {
                lines.Add(line);
            }
        }

        if (lines.Count == 0)
        {
            throw new FormatException("Empty SIP message.");
        }

        var header = new SIPHeader();
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon > 0)
            {
                header.Read(line[..colon].Trim(), line[(colon + 1)..].Trim());
            }
        }

        return (lines[0].Trim(), header, blank < 0 ? string.Empty : text[(blank + separatorLength)..]);
    }

    private void Read(string name, string value)
    {
        switch ((CompactNames.GetValueOrDefault(name) ?? name).ToLowerInvariant())
        {
            case "via":
                Vias.Vias.AddRange(SIPText.SplitOutside(value, ',').Select(SIPViaHeader.Parse));
                break;
            case "to":
                To = new SIPToHeader(SIPUserField.Parse(value));
                break;
            case "from":
                From = new SIPFromHeader(SIPUserField.Parse(value));
                break;
            case "call-id":
                CallId = value;
                break;
            case "cseq":
                var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                CSeq = int.Parse(parts[0]);
                CSeqMethod = SIPRequest.ParseMethod(parts.ElementAtOrDefault(1));
                break;
            case "contact":
                Contact.AddRange(SIPText.SplitOutside(value, ',')
                    .Where(c => c != "*")
                    .Select(c => new SIPContactHeader(SIPUserField.Parse(c))));
                break;
            case "max-forwards":
                MaxForwards = int.TryParse(value, out var maxForwards) ? maxForwards : -1;
                break;
            case "expires":
                Expires = int.TryParse(value, out var expires) ? expires : -1;
                break;
            case "user-agent":
                UserAgent = value;
                break;
            case "allow":
                Allow = value;
                break;
            case "content-type":
                ContentType = value;
                break;
            case "content-length":
                ContentLength = int.TryParse(value, out var contentLength) ? contentLength : 0;
                break;
            default:
                _otherHeaders.Add((name, value));
                break;
        }
    }

    /// <summary>
    /// Writes the whole message: start line, headers, Content-Length of the body, blank line, body.
    /// </summary>
    internal string ToMessage(string startLine, string body)
    {
        var sb = new StringBuilder(startLine).Append("\r\n");
        void Write(string name, object? value)
        {
            if (value is not null)
            {
                sb.Append(name).Append(": ").Append(value).Append("\r\n");
            }
        }

        Vias.Vias.ForEach(via => Write("Via", via));
        Write("To", To);
        Write("From", From);
        Write("Call-ID", CallId);
        Write("CSeq", $"{CSeq} {CSeqMethod}");
        Contact.ForEach(contact => Write("Contact", contact));
        Write("Max-Forwards", MaxForwards >= 0 ? MaxForwards : null);
        Write("Expires", Expires >= 0 ? Expires : null);
        Write("User-Agent", UserAgent);
        Write("Allow", Allow);
        Write("Content-Type", ContentType);
        _otherHeaders.ForEach(other => Write(other.Name, other.Value));
        Write("Content-Length", Encoding.UTF8.GetByteCount(body));
        return sb.Append("\r\n").Append(body).ToString();
    }
}
