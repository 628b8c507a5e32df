// Stands in for the SIPSorcery package, which no registry here serves. SipManager never places a
// call through the user agent (it sends its own INVITE, CANCEL and BYE), so this one holds none:
// no call is ever active, and so none is ever hung up.
namespace SIPSorcery.SIP.App;

public class SIPUserAgent
{
    public SIPUserAgent(SIPTransport transport, SIPURI? outboundProxy, bool isAsync)
    {
    }

#pragma warning disable CS0067 // Raised for a call hung up, and this user agent holds none.
    public event Action<SIPDialogue>? OnCallHungup;
#pragma warning restore CS0067

    public bool IsCallActive => false;

    public void Hangup()
    {
    }
}

public class SIPDialogue
{
}
