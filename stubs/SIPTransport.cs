// Stands in for the SIPSorcery package, which no registry here serves. SipManager sends and
// receives SIP over its own UdpClient, so this transport holds no socket of its own.
namespace SIPSorcery.SIP;

public class SIPTransport
{
    public void Shutdown()
    {
    }
}
