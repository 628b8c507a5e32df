/*
 * Drives SipManager through whole SIP exchanges against a scripted SipPeer. Each test waits for
 * the message it expects from the manager and answers with hand-written responses or requests. It
 * then checks both the wire headers (CSeq, Call-ID, tags, digest answers) and the strings the
 * Phone is waited on for, such as registered:True or call:False. The base class builds a new peer
 * and Phone for each test and disposes both. Register brings the manager to a registered state and
 * clears what was recorded, so later checks see only the flow under test. Private fields are
 * reached by reflection to fire the refresh timer at once and to set the address written into SDP.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace SoltaDor.Tests;

public abstract class SipFlowTest : IDisposable
{
    protected readonly SipPeer Peer = new();
    protected readonly Phone Phone;

    protected SipFlowTest() => Phone = new Phone(Peer);

    protected SoltaDor.Sip.SipManager Manager => Phone.Manager;

    protected async Task<SipMessage> Connect()
    {
        Manager.Connect();
        return await Peer.Expect("REGISTER");
    }

    protected async Task Register()
    {
        // The 200 grants 120 s through the Contact's expires parameter, and that value is what a
        // later refresh asks for.
        Peer.Reply(await Connect(), "200 OK", "Contact: <sip:1001@127.0.0.1>;expires=120\r\n");
        await Phone.WaitFor("registered:True");
        // Clearing means later WaitFor and Has calls see only what happens after registration.
        Phone.Clear();
    }

    /// <summary>
    /// Lower-case hex MD5, the form each hash in digest authentication takes.
    /// </summary>
    protected static string Md5(string text) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    public void Dispose()
    {
        Phone.Dispose();
        Peer.Dispose();
    }
}

public class RegistrationTests : SipFlowTest
{
    /// <summary>
    /// qop=auth makes the client add nc and cnonce, which the expected response below must include.
    /// </summary>
    private const string Challenge = "WWW-Authenticate: Digest realm=\"example.org\", nonce=\"n0nce\", qop=\"auth\", algorithm=MD5\r\n";

    [Fact]
    public async Task RegistersWithDigestAuthRefreshesAndUnregisters()
    {
        var first = await Connect();
        Assert.Equal("REGISTER sip:" + Peer.Address + " SIP/2.0", first.StartLine);
        // The first REGISTER asks for 3600 s and sends Allow with an empty value.
        Assert.Equal("3600", first.Header("Expires"));
        Assert.Equal("", first.Header("Allow"));
        Peer.Reply(first, "401 Unauthorized", Challenge);

        var second = await Peer.Expect("REGISTER");
        // The retry after the 401 continues the same registration: CSeq moves to 2 while the
        // Call-ID stays the same.
        Assert.Equal("2 REGISTER", second.Header("CSeq"));
        Assert.Equal(first.Header("Call-ID"), second.Header("Call-ID"));
        // Collects the name=value pairs of the Authorization header without their quotes. Each
        // value stops at a quote or a comma.
        var digest = Regex.Matches(second.Header("Authorization"), @"(\w+)=""?([^"",]*)""?")
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        // RFC 2617 with qop=auth: response = MD5(HA1:nonce:nc:cnonce:qop:HA2), where HA1 =
        // MD5(user:realm:password) and HA2 = MD5(method:uri).
        var expected = Md5($"{Md5("1001:example.org:secret")}:n0nce:{digest["nc"]}:{digest["cnonce"]}:auth:{Md5("REGISTER:" + digest["uri"])}");
        Assert.Equal(("1001", $"sip:{Peer.Address}", expected), (digest["username"], digest["uri"], digest["response"]));
        Peer.Reply(second, "200 OK", "Contact: <sip:1001@127.0.0.1>;expires=120\r\n");

        await Phone.WaitFor("registered:True");
        Assert.True(Manager.IsRegistered);

        // The refresh is due in max(60 s, 80% of 120 s); its timer is run now.
        var refreshTimer = (Timer)typeof(SoltaDor.Sip.SipManager).GetField("_registrationTimer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Manager)!;
        // Firing the timer now sends the refresh without waiting the 96 s.
        refreshTimer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        var refresh = await Peer.Expect("REGISTER");
        // The refresh asks for the 120 s the server granted rather than 3600, and CSeq counts on
        // to 3.
        Assert.Equal(("120", "3 REGISTER"), (refresh.Header("Expires"), refresh.Header("CSeq")));
        Peer.Reply(refresh, "200 OK", "Contact: <sip:1001@127.0.0.1>;expires=120\r\n");
        await Peer.Sync();

        Manager.Disconnect();
        var unregister = await Peer.Expect("REGISTER");
        // Unregistering is a REGISTER with Expires 0, and IsRegistered is already false by the
        // time it arrives.
        Assert.Equal("0", unregister.Header("Expires"));
        Assert.False(Manager.IsRegistered);
        await Phone.WaitFor("registered:False");
    }

    [Fact]
    public async Task ReportsARefusedChallengeAnswerAnd403()
    {
        // A second 401 after the challenge was answered is taken as a refusal, not as a new
        // challenge.
        Peer.Reply(await Connect(), "401 Unauthorized", Challenge);
        Peer.Reply(await Peer.Expect("REGISTER"), "401 Unauthorized", Challenge);
        await Phone.WaitFor("status:Error: autenticación de registro rechazada");
        Assert.False(Manager.IsRegistered);

        // The manager can connect again after the refusal, and a 403 is reported with a message of
        // its own.
        Manager.Connect();
        Peer.Reply(await Peer.Expect("REGISTER"), "403 Forbidden");
        await Phone.WaitFor("status:Error: credenciales de registro rechazadas (403)");
        Assert.False(Manager.IsRegistered);
    }
}

public class OutgoingCallTests : SipFlowTest
{
    private async Task<SipMessage> Dial()
    {
        await Register();
        // The spaces, plus sign, parentheses and dash are dropped, leaving 541155551234 as the
        // user in the Request-URI.
        Manager.MakeCall(" +54 (11) 5555-1234 ");
        return await Peer.Expect("INVITE");
    }

    [Fact]
    public async Task CallsWithAuthPrackAndHangsUpWithBye()
    {
        var invite = await Dial();
        Assert.Equal("INVITE sip:541155551234@example.org SIP/2.0", invite.StartLine);
        Assert.Equal("application/sdp", invite.Header("Content-Type"));
        Assert.Contains("m=audio ", invite.Body);
        // A 407 is answered like a 401, but with Proxy-Authorization and the next CSeq.
        Peer.Reply(invite, "407 Proxy Authentication Required", "Proxy-Authenticate: Digest realm=\"example.org\", nonce=\"n1\"\r\n");

        invite = await Peer.Expect("INVITE");
        Assert.Equal("2 INVITE", invite.Header("CSeq"));
        Assert.StartsWith("Digest username=\"1001\", realm=\"example.org\", nonce=\"n1\"", invite.Header("Proxy-Authorization"));
        // stale=true means only the nonce expired, so the manager answers again with n2 instead of
        // giving up.
        Peer.Reply(invite, "407 Proxy Authentication Required", "Proxy-Authenticate: Digest realm=\"example.org\", nonce=\"n2\", stale=true\r\n");

        invite = await Peer.Expect("INVITE");
        Assert.Equal("3 INVITE", invite.Header("CSeq"));
        Assert.Contains("nonce=\"n2\"", invite.Header("Proxy-Authorization"));
        // Require: 100rel with RSeq 7 makes this provisional response reliable, so the manager
        // must acknowledge it with a PRACK.
        Peer.Reply(invite, "180 Ringing", "RSeq: 7\r\nRequire: 100rel\r\nContact: <sip:541155551234@" + Peer.Address + ">\r\n");

        var prack = await Peer.Expect("PRACK");
        // RAck holds the RSeq, then the INVITE's CSeq number and method (RFC 3262). The PRACK
        // takes the next CSeq, 4.
        Assert.Equal(("7 3 INVITE", "4 PRACK"), (prack.Header("RAck"), prack.Header("CSeq")));
        Peer.Reply(prack, "200 OK");
        await Peer.Sync();
        Assert.True(Manager.IsOutboundDialing);

        // The final 200 answers the third INVITE, the one carrying nonce n2.
        Peer.Reply(invite, "200 OK", "", Message.Sdp(Peer.Address, 40000));
        var ack = await Peer.Expect("ACK");
        // The ACK for a 2xx reuses the INVITE's CSeq number, 3, and carries the peer's To tag.
        Assert.Equal("3 ACK", ack.Header("CSeq"));
        Assert.EndsWith(";tag=peer", ack.Header("To"));
        await Phone.WaitFor("log:Llamada establecida: 200");
        Assert.True(Manager.IsInCall);
        Assert.True(Phone.Has("call:True"));

        Manager.Hangup();
        var bye = await Peer.Expect("BYE");
        // The BYE keeps the Call-ID and takes CSeq 5, the next number after the PRACK's 4.
        Assert.Equal((invite.Header("Call-ID"), "5 BYE"), (bye.Header("Call-ID"), bye.Header("CSeq")));
        Peer.Reply(bye, "200 OK");
        await Phone.WaitFor("call:False");
        Assert.False(Manager.IsInCall);
    }

    [Fact]
    public async Task ConnectedCallAcksARepeated200RefusesAnInviteAndByesOnDisconnect()
    {
        var invite = await Dial();
        Peer.Reply(invite, "200 OK", "", Message.Sdp(Peer.Address, 40008));
        await Peer.Expect("ACK");
        // A repeated 200 for the same INVITE must be acknowledged again, as RFC 3261 has the
        // caller do for each retransmitted 2xx.
        Peer.Reply(invite, "200 OK", "", Message.Sdp(Peer.Address, 40008));
        await Peer.Expect("ACK");

        // An in-dialogue INVITE from the peer, with From and To swapped, is refused with 486 and
        // is not offered as a new incoming call.
        Peer.Send(Message.Request("INVITE", "sip:1001@127.0.0.1", invite.Header("Call-ID"), 7, Message.Sdp(Peer.Address, 40008),
            to: invite.Header("From"), from: invite.Header("To") + ";tag=peer"));
        Assert.Equal("7 INVITE", (await Peer.Expect("SIP/2.0 486")).Header("CSeq"));
        Assert.False(Manager.HasPendingIncomingCall);

        Manager.Disconnect();
        // With no challenge or PRACK in this call the INVITE was CSeq 1, so the BYE that
        // Disconnect sends is CSeq 2.
        Assert.Equal("2 BYE", (await Peer.Expect("")).Header("CSeq"));
    }

    [Fact]
    public async Task DialingUnregisteredIsReportedAndThrowsNothing()
    {
        // An async void method hands what it throws to the caller's context, as a UI dispatcher would get it.
        var outer = SynchronizationContext.Current;
        var context = new CatchingContext();
        SynchronizationContext.SetSynchronizationContext(context);
        // An async void method posts its exceptions to the context that was current when it
        // started, so restoring the outer context right away still routes them to context.
        Manager.MakeCall("200");
        SynchronizationContext.SetSynchronizationContext(outer);

        await Phone.WaitFor("status:No está registrado en el servidor SIP. Registrado: False, UserAgent: NULL");
        Assert.Null(context.Thrown);
        Assert.False(Manager.IsCallSessionActive);
    }

    /// <summary>
    /// Runs each posted callback at once on the posting thread and keeps any exception it throws,
    /// so the exception never reaches the test's own context.
    /// </summary>
    private sealed class CatchingContext : SynchronizationContext
    {
        public Exception? Thrown { get; private set; }

        public override void Post(SendOrPostCallback callback, object? state)
        {
            try
            {
                callback(state);
            }
            catch (Exception ex)
            {
                Thrown = ex;
            }
        }
    }

    [Fact]
    public async Task BusyEndsTheCallWithItsMessage()
    {
        // RFC 3261 has the caller acknowledge a non-2xx final response such as 486 before the call
        // is reported over.
        Peer.Reply(await Dial(), "486 Busy Here");
        await Peer.Expect("ACK");
        await Phone.WaitFor("log:Destino ocupado (486)");
        await Phone.WaitFor("call:False");
        Assert.False(Manager.IsCallSessionActive);
    }

    [Fact]
    public async Task HangupWhileRingingCancelsTheInvite()
    {
        var invite = await Dial();
        Peer.Reply(invite, "180 Ringing");
        await Peer.Sync();
        // Clearing after the 180 lets the end of the test prove that call:True was never raised
        // for a cancelled call.
        Phone.Clear();

        Manager.Hangup();
        var cancel = await Peer.Expect("CANCEL");
        // The CANCEL reuses the INVITE's CSeq number, 1, and its Via branch, so the server can
        // match it to the pending INVITE transaction.
        Assert.Equal("1 CANCEL", cancel.Header("CSeq"));
        Assert.Equal(Regex.Match(invite.Header("Via"), "branch=[^;]+").Value, Regex.Match(cancel.Header("Via"), "branch=[^;]+").Value);
        Peer.Reply(cancel, "200 OK");
        // Once the CANCEL is answered, the INVITE itself is closed with 487.
        Peer.Reply(invite, "487 Request Terminated");

        await Phone.WaitFor("call:False");
        Assert.False(Phone.Has("call:True"));
        Assert.False(Manager.IsCallSessionActive);
    }

    [Fact]
    public async Task FarEndByeEndsTheCall()
    {
        var invite = await Dial();
        Peer.Reply(invite, "200 OK", "", Message.Sdp(Peer.Address, 40002));
        await Peer.Expect("ACK");
        await Phone.WaitFor("log:Llamada establecida: 200");

        // Seen from the peer the headers swap: To is the manager's From with its tag, and From is
        // the manager's To plus the peer's tag.
        Peer.Send(Message.Request("BYE", "sip:1001@127.0.0.1", invite.Header("Call-ID"), 9, "",
            to: invite.Header("From"), from: invite.Header("To") + ";tag=peer"));
        var ok = await Peer.Expect("SIP/2.0 200");
        Assert.Equal("9 BYE", ok.Header("CSeq"));
        await Phone.WaitFor("call:False");
        Assert.False(Manager.IsInCall);
    }
}

public class IncomingCallTests : SipFlowTest
{
    /// <summary>
    /// The caller's From, with display name and tag, is reused in every request of a call so the
    /// manager can tie them to one dialogue.
    /// </summary>
    private const string CallerFrom = "\"Ana Pérez\" <sip:2002@example.org>;tag=ana1";

    private async Task<string> Ring(string callId)
    {
        await Register();
        Peer.Send(Message.Request("INVITE", "sip:1001@127.0.0.1", callId, 1, Message.Sdp(Peer.Address, 40004), CallerFrom));
        // A 100 comes first, then a 180 whose To tag the manager chose for this dialogue and must
        // keep.
        await Peer.Expect("SIP/2.0 100");
        var ringing = await Peer.Expect("SIP/2.0 180");
        var toTag = Regex.Match(ringing.Header("To"), ";tag=(.+)$").Groups[1].Value;
        Assert.NotEmpty(toTag);
        // The event carries the caller's user part and display name, separated by |.
        await Phone.WaitFor("incoming:2002|Ana Pérez");
        return toTag;
    }

    [Fact]
    public async Task AnswersAndEndsOnTheFarEndsBye()
    {
        var toTag = await Ring("in-1");
        Assert.True(Manager.HasPendingIncomingCall);

        // The address is set through the private field, so the answer's SDP must name it in its c=
        // line.
        typeof(SoltaDor.Sip.SipManager).GetField("_publicIp", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Manager, "198.51.100.7");
        Manager.AnswerIncomingCall();
        var ok = await Peer.Expect("SIP/2.0 200");
        // The 200 answers the first INVITE, CSeq 1, with the same To tag the 180 carried.
        Assert.Equal(("1 INVITE", toTag), (ok.Header("CSeq"), Regex.Match(ok.Header("To"), ";tag=(.+)$").Groups[1].Value));
        Assert.Equal("application/sdp", ok.Header("Content-Type"));
        Assert.Contains("c=IN IP4 198.51.100.7\r\n", ok.Body);
        await Phone.WaitFor("call:True");
        Assert.True(Manager.IsInCall);

        // The caller's BYE names the manager's tag in To, which ties it to the answered call.
        Peer.Send(Message.Request("BYE", "sip:1001@127.0.0.1", "in-1", 2, "", CallerFrom, $"<sip:1001@example.org>;tag={toTag}"));
        Assert.Equal("2 BYE", (await Peer.Expect("SIP/2.0 200")).Header("CSeq"));
        await Phone.WaitFor("call:False");
        Assert.False(Manager.IsInCall);
    }

    [Fact]
    public async Task RejectsAndHonoursUnavailability()
    {
        await Ring("in-2");
        Manager.RejectIncomingCall();
        Assert.Equal("1 INVITE", (await Peer.Expect("SIP/2.0 486")).Header("CSeq"));
        await Phone.WaitFor("incoming-cancelled");

        Phone.Clear();
        // With incoming calls turned off, a new INVITE is answered 486 and is never raised as an
        // incoming call.
        Manager.AcceptIncomingCalls = false;
        Peer.Send(Message.Request("INVITE", "sip:1001@127.0.0.1", "in-3", 1, Message.Sdp(Peer.Address, 40006), CallerFrom));
        Assert.Equal("in-3", (await Peer.Expect("SIP/2.0 486")).Header("Call-ID"));
        await Peer.Sync();
        Assert.False(Phone.Has("incoming:2002|Ana Pérez"));
    }

    [Fact]
    public async Task FarEndCancelEndsTheRinging()
    {
        await Ring("in-4");
        // A CANCEL carries the INVITE's CSeq number with method CANCEL. Following RFC 3261, the
        // CANCEL is answered 200 first, then the INVITE is answered 487.
        Peer.Send(Message.Request("CANCEL", "sip:1001@127.0.0.1", "in-4", 1, "", CallerFrom));
        Assert.Equal("1 CANCEL", (await Peer.Expect("SIP/2.0 200")).Header("CSeq"));
        Assert.Equal("1 INVITE", (await Peer.Expect("SIP/2.0 487")).Header("CSeq"));
        await Phone.WaitFor("incoming-cancelled");
        Assert.False(Manager.HasPendingIncomingCall);
    }
}

public class SipSettingsTests
{
    [Fact]
    public async Task AnEmptyProxyFallsBackToTheDomainAndOnlyEnabledCodecsAreOffered()
    {
        using var peer = new SipPeer();
        // The proxy argument is an empty string, yet both REGISTER and INVITE must reach the peer,
        // whose address is given as the domain. Only PCMA is enabled.
        using var manager = new SoltaDor.Sip.SipManager("1001", "secret", "", peer.Address, ["PCMA"]);
        manager.Connect();
        peer.Reply(await peer.Expect("REGISTER"), "200 OK", "Contact: <sip:1001@127.0.0.1>;expires=120\r\n");
        // Polls for registration up to 100 times, 50 ms apart, about 5 s in all.
        for (var i = 0; i < 100 && !manager.IsRegistered; i++)
        {
            await Task.Delay(50);
        }

        manager.MakeCall("200");
        var offer = (await peer.Expect("INVITE")).Body;
        // The offer must list payload 8 alone, with its rtpmap line ending the body. The $ anchor
        // fails if any other codec line follows.
        Assert.Matches(@"m=audio \d+ RTP/AVP 8\r\na=rtpmap:8 PCMA/8000\r\n$", offer);
    }
}
