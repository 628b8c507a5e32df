// Stands in for the SIPSorcery package, which no registry here serves: own code, written from
// SipManager's calls and the SIP message format of RFC 3261.
using System.Text.RegularExpressions;

namespace SIPSorcery.SIP;

/// <summary>
/// The SIPSorcery enum also names methods such as SUBSCRIBE and REFER; this stub has only these
/// seven, so ParseMethod turns any other method name into UNKNOWN.
/// </summary>
public enum SIPMethodsEnum
{
    /// <summary>Any method without a name of its own here.</summary>
    UNKNOWN,
    REGISTER,
    INVITE,
    ACK,
    BYE,
    CANCEL,
    OPTIONS,
    NOTIFY
}

/// <summary>
/// The SIPSorcery enum names many more status codes (404 Not Found, for one); this stub names only
/// these five, so GetResponse can build a response only for these codes unless another number is
/// cast in.
/// </summary>
public enum SIPResponseStatusCodesEnum
{
    Trying = 100,
    Ringing = 180,
    Ok = 200,
    BusyHere = 486,
    RequestTerminated = 487
}

public static class CallProperties
{
    public static string CreateNewTag() => Guid.NewGuid().ToString("N")[..10];

    public static string CreateNewCallId() => Guid.NewGuid().ToString("N");

    internal static string CreateBranchId() => "z9hG4bK" + Guid.NewGuid().ToString("N");
}

public class SIPRequest
{
    private SIPRequest(SIPMethodsEnum method, SIPURI uri, SIPHeader header)
    {
        Method = method;
        URI = uri;
        Header = header;
    }

    public SIPMethodsEnum Method { get; }
    public SIPURI URI { get; set; }
    public SIPHeader Header { get; set; }
    public string Body { get; set; } = string.Empty;

    /// <summary>
    /// A new request: its Via still has no local address (0.0.0.0:0), with a new branch and rport;
    /// a new Call-ID, CSeq 1 and Max-Forwards 70.
    /// </summary>
    public static SIPRequest GetRequest(SIPMethodsEnum method, SIPURI uri, SIPToHeader to, SIPFromHeader from)
    {
        var header = new SIPHeader
        {
            To = to,
            From = from,
            CallId = CallProperties.CreateNewCallId(),
            CSeq = 1,
            CSeqMethod = method,
            MaxForwards = 70
        };
        header.Vias.Vias.Add(new SIPViaHeader("SIP/2.0/UDP", "0.0.0.0", 0, $";branch={CallProperties.CreateBranchId()};rport"));
        return new SIPRequest(method, uri, header);
    }

    public static SIPRequest ParseSIPRequest(string text)
    {
        var (startLine, header, body) = SIPHeader.ParseMessage(text);
        var parts = startLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3 || !parts[2].StartsWith("SIP/", StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException($"Not a SIP request line: {startLine}");
        }

        return new SIPRequest(ParseMethod(parts[0]), SIPURI.ParseSIPURI(parts[1]), header) { Body = body };
    }

    internal static SIPMethodsEnum ParseMethod(string? name) =>
        Enum.TryParse<SIPMethodsEnum>(name, out var method) && Enum.IsDefined(method) ? method : SIPMethodsEnum.UNKNOWN;

    public override string ToString() => Header.ToMessage($"{Method} {URI} SIP/2.0", Body);
}

public class SIPResponse
{
    private SIPResponse(int statusCode, string reasonPhrase, SIPHeader header)
    {
        StatusCode = statusCode;
        ReasonPhrase = reasonPhrase;
        Header = header;
    }

    public int StatusCode { get; }
    public string ReasonPhrase { get; set; }
    public SIPHeader Header { get; set; }
    public string Body { get; set; } = string.Empty;

    /// <summary>
    /// A response to the request: its Vias, From, Call-ID and CSeq, and a copy of its To that gets
    /// a new tag when it has none.
    /// </summary>
    public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reasonPhrase)
    {
        var to = request.Header.To is null ? null : new SIPToHeader(SIPUserField.Parse(request.Header.To.ToString()));
        if (to is not null && string.IsNullOrEmpty(to.ToTag))
        {
            to.ToTag = CallProperties.CreateNewTag();
        }

        var header = new SIPHeader
        {
            To = to,
            From = request.Header.From,
            CallId = request.Header.CallId,
            CSeq = request.Header.CSeq,
            CSeqMethod = request.Header.CSeqMethod
        };
        header.Vias.Vias.AddRange(request.Header.Vias.Vias.Select(via => SIPViaHeader.Parse(via.ToString())));

        // "BusyHere" reads "Busy Here".
        reasonPhrase ??= Regex.Replace(status.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
        return new SIPResponse((int)status, reasonPhrase, header);
    }

    public static SIPResponse ParseSIPResponse(string text)
    {
        var (startLine, header, body) = SIPHeader.ParseMessage(text);
        var parts = startLine.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !parts[0].StartsWith("SIP/", StringComparison.OrdinalIgnoreCase)
            || !int.TryParse(parts[1], out var statusCode))
        {
            throw new FormatException($"Not a SIP status line: {startLine}");
        }

        return new SIPResponse(statusCode, parts.ElementAtOrDefault(2) ?? string.Empty, header) { Body = body };
    }

    public override string ToString() => Header.ToMessage($"SIP/2.0 {StatusCode} {ReasonPhrase}", Body);
}
