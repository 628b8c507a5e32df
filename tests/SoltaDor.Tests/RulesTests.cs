/*
 * Rule tests that use no network. They cover how instance input becomes a host and an https base
 * URL, how SIP agent settings are validated and normalised, and how SDP text yields an audio
 * address, a port and a codec choice. They also cover where app settings are stored. Only
 * AppSettingsStoreTests touches process state: it points XDG_DATA_HOME at a new temporary folder
 * for each test instance, so the store's files land there.
 */
using System.Text.Json;
using SoltaDor.Models;
using SoltaDor.Services;
using SoltaDor.Sip;
using Xunit;

namespace SoltaDor.Tests;

public class InstanceResolverTests
{
    /// <summary>
    /// The instance name is the first label of the host, and a bare name gets the default domain
    /// appended. A scheme, port, path after / or \, query, surrounding spaces, upper case and a
    /// trailing dot are all dropped.
    /// </summary>
    [Theory]
    [InlineData("demo", "demo", "demo.cymetor.com")]
    [InlineData("acme.example.org", "acme", "acme.example.org")]
    [InlineData("https://acme.example.org:8443/agente?x=1", "acme", "acme.example.org")]
    [InlineData("demo/agente", "demo", "demo.cymetor.com")]
    [InlineData(@"demo\agente", "demo", "demo.cymetor.com")]
    [InlineData("  Acme.Example.ORG. ", "acme", "acme.example.org")]
    public void ResolvesInputToHostAndHttpsBaseUrl(string input, string name, string host)
    {
        Assert.True(InstanceResolver.TryResolve(input, out var instance, out var error), error);
        Assert.Equal(name, instance!.InstanceName);
        Assert.Equal(host, instance.Host);
        Assert.Equal($"https://{host}", instance.BaseUrl);
    }

    /// <summary>
    /// Refused here: whitespace only, a URL with no host, a path with no host, and a name with an
    /// underscore or a leading hyphen. Each comes back as a null instance with the message shown.
    /// </summary>
    [Theory]
    [InlineData("  ", "Ingresa una instancia, por ejemplo demo.cymetor.com")]
    [InlineData("https://", "La URL de la instancia no es válida.")]
    [InlineData("/agente", "La instancia no es válida.")]
    [InlineData("demo_1", "El nombre de instancia solo puede contener letras, números y guiones.")]
    [InlineData("-demo.example.org", "El nombre de instancia solo puede contener letras, números y guiones.")]
    public void RefusesEmptyAndInvalidInput(string input, string message)
    {
        Assert.False(InstanceResolver.TryResolve(input, out var instance, out var error));
        Assert.Null(instance);
        Assert.Equal(message, error);
    }

    [Fact]
    public void AgentUrlHasNoDoubleSlash()
    {
        // BaseUrl here ends in a slash, yet AgentUrl must still join it to agente with a single
        // slash.
        var tenant = new TenantInstance { InstanceName = "demo", Host = "demo.cymetor.com", BaseUrl = "https://demo.cymetor.com/" };
        Assert.Equal("https://demo.cymetor.com/agente", tenant.AgentUrl);
    }
}

public class SipConfigParserTests
{
    /// <summary>
    /// Every valid case goes through this helper, which also checks that the padded extension "
    /// 1001 " is trimmed to 1001.
    /// </summary>
    private static ParsedSipCredentials Parse(string domain, string? proxy)
    {
        var config = new SipAgentConfig { Extension = " 1001 ", Password = "secret", Domain = domain, Proxy = proxy };
        Assert.True(SipConfigParser.TryParse(config, out var credentials, out var error), error);
        Assert.Equal("1001", credentials.Username);
        return credentials;
    }

    [Theory]
    [InlineData("pbx.example.org", null, "pbx.example.org", "pbx.example.org")]
    [InlineData("sip:pbx.example.org:5060", "https://edge.example.org/path?q=1", "pbx.example.org", "edge.example.org")]
    [InlineData("tenant@pbx.example.org", null, "pbx.example.org", "pbx.example.org")]
    [InlineData("tenant@", "sip://203.0.113.7:5070", "tenant", "203.0.113.7")]
    [InlineData("[2001:db8::1]", null, "[2001:db8::1]", "[2001:db8::1]")]
    public void NormalisesDomainAndProxy(string domain, string? proxy, string expectedDomain, string expectedProxy)
    {
        var credentials = Parse(domain, proxy);
        Assert.Equal(expectedDomain, credentials.Domain);
        Assert.Equal(expectedProxy, credentials.Proxy);
    }

    [Fact]
    public void RefusesMissingFieldsAndPrivateProxy()
    {
        // Failures are checked in this order: no config at all, a missing field (here the
        // password), a domain with nothing after its scheme, then a private proxy.
        Assert.False(SipConfigParser.TryParse(null, out _, out var error));
        Assert.Equal("No hay configuración SIP para este agente.", error);

        Assert.False(SipConfigParser.TryParse(new SipAgentConfig { Extension = "1001", Domain = "pbx.example.org" }, out _, out error));
        Assert.Equal("Configuración SIP incompleta (extensión, contraseña o dominio).", error);

        Assert.False(SipConfigParser.TryParse(new SipAgentConfig { Extension = "1001", Password = "x", Domain = "sip:" }, out _, out error));
        Assert.Equal("El dominio SIP no es válido.", error);

        foreach (var privateProxy in new[] { "10.1.2.3", "172.20.0.1", "sip:192.168.1.10:5060" })
        {
            var config = new SipAgentConfig { Extension = "1001", Password = "x", Domain = "pbx.example.org", Proxy = privateProxy };
            Assert.False(SipConfigParser.TryParse(config, out _, out error));
            Assert.StartsWith("El servidor SIP no puede ser una IP privada", error);
        }

        Assert.Equal("pbx.example.org", Parse("pbx.example.org", "172.32.0.1").Domain);
    }

    [Fact]
    public void ReadsConfigJsonOnlyFromAnObject()
    {
        // Keys are read in camelCase, and a missing proxy key comes back as null. A JSON array
        // yields no config at all.
        using var doc = JsonDocument.Parse("""{"config":{"extension":"1001","password":"pw","domain":"d.example.org"},"list":[1]}""");
        var config = SipConfigParser.ParseConfigJson(doc.RootElement.GetProperty("config"))!;
        Assert.Equal(("1001", "pw", "d.example.org", (string?)null), (config.Extension, config.Password, config.Domain, config.Proxy));
        Assert.Null(SipConfigParser.ParseConfigJson(doc.RootElement.GetProperty("list")));
    }
}

public class SdpMediaInfoTests
{
    [Fact]
    public void ParsesAddressPortAndPayloadTypes()
    {
        // Lines may end in CRLF or a bare LF, and the payload types keep the order of the m= line.
        var sdp = SdpMediaInfo.Parse("v=0\r\no=- 0 0 IN IP4 127.0.0.9\r\nc=IN IP4 127.0.0.9\r\nt=0 0\nm=audio 40000 RTP/AVP 8 0 101\r\n");
        Assert.NotNull(sdp);
        Assert.Equal(("127.0.0.9", 40000), (sdp.Ip, sdp.Port));
        Assert.Equal(new[] { 8, 0, 101 }, sdp.PayloadTypes);
    }

    /// <summary>
    /// Refused: no SDP, no c= line, a zero media port, and a connection address given as a host
    /// name rather than an IP.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("v=0\r\nm=audio 40000 RTP/AVP 0\r\n")]
    [InlineData("c=IN IP4 127.0.0.9\r\nm=audio 0 RTP/AVP 0\r\n")]
    [InlineData("c=IN IP4 pbx.example.org\r\nm=audio 40000 RTP/AVP 0\r\n")]
    public void RejectsSdpWithoutUsableAudio(string? sdp)
    {
        Assert.Null(SdpMediaInfo.Parse(sdp));
    }

    [Fact]
    public void PrefersPcmuThenPcma()
    {
        var both = SdpMediaInfo.Parse("c=IN IP4 127.0.0.9\r\nm=audio 4000 RTP/AVP 8 0\r\n")!;
        var pcmaOnly = SdpMediaInfo.Parse("c=IN IP4 127.0.0.9\r\nm=audio 4000 RTP/AVP 8 101\r\n")!;
        var neither = SdpMediaInfo.Parse("c=IN IP4 127.0.0.9\r\nm=audio 4000 RTP/AVP 9\r\n")!;

        // PCMU (payload 0) is chosen when both sides have it, whatever the order of the enabled
        // list or of the SDP's 8 0. Codec names match without regard to case. The flag is true
        // only in the PCMU case, and no common codec gives null.
        Assert.Equal(((byte)0, true), SdpMediaInfo.NegotiateCodec(both, ["PCMA", "PCMU"]));
        Assert.Equal(((byte)8, false), SdpMediaInfo.NegotiateCodec(both, ["pcma"]));
        Assert.Equal(((byte)8, false), SdpMediaInfo.NegotiateCodec(pcmaOnly, ["PCMA", "PCMU"]));
        Assert.Null(SdpMediaInfo.NegotiateCodec(neither, ["PCMA", "PCMU"]));
    }
}

public class AppSettingsStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, which Dispose
    /// deletes with its contents.
    /// </summary>
    private readonly string _dataHome = Directory.CreateTempSubdirectory("soltador-").FullName;

    /// <summary>
    /// The expected paths below sit under this variable, so every read and write stays inside the
    /// temporary folder.
    /// </summary>
    public AppSettingsStoreTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    public void Dispose() => Directory.Delete(_dataHome, true);

    [Fact]
    public void SavesLoadsAndFallsBackToDefaults()
    {
        var store = new AppSettingsStore();
        // Before anything is saved, Load returns defaults instead of failing on the missing file.
        Assert.Null(store.Load().LastInstanceInput);

        store.Save(new AppSettings { LastInstanceInput = "demo", RecentInstances = ["demo", "acme.example.org"] });
        var loaded = new AppSettingsStore().Load();
        Assert.Equal("demo", loaded.LastInstanceInput);
        Assert.Equal(new[] { "demo", "acme.example.org" }, loaded.RecentInstances);

        // A corrupt settings.json is read back as defaults with an empty recent list, without
        // throwing.
        File.WriteAllText(Path.Combine(_dataHome, "SoltaDor", "settings.json"), "{ not json");
        Assert.Empty(store.Load().RecentInstances);
    }

    [Fact]
    public void GivesEachInstanceItsOwnFolder()
    {
        // Asking for the folder also creates it.
        var folder = new AppSettingsStore().GetUserDataFolder("demo");
        Assert.Equal(Path.Combine(_dataHome, "SoltaDor", "instances", "demo"), folder);
        Assert.True(Directory.Exists(folder));
    }
}
