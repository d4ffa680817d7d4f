/*
 * Tests the Wire helpers that read and build signalling JSON. They cover Parse's size, rid and
 * channel checks, ReadInvite's uuid and parameter limits, how DialNumber rewrites numbers, the
 * first message built by First, and VoiceException messages. Each test feeds in literal strings
 * and checks only the value kind, the null result or the fields that come back.
 */
using System.Text.Json;

namespace BrideDex.Tests;

public sealed class WireTests
{
    private const string Parent = "CA0123456789abcdef0123456789abcdef";

    private static string InviteJson(string uuid, int extraParams = 0)
    {
        var parameters = new Dictionary<string, string> { ["parentCallSid"] = Parent };
        for (var i = 0; i < extraParams; i++) parameters["p" + i] = "x";
        return JsonSerializer.Serialize(new
        {
            v = 1, type = "call", id = "SV" + new string('a', 32), uuid, from = "alice", to = "client:bob",
            @params = parameters, ticket = "t", signal = "ws://127.0.0.1/signal", exp = 100,
        });
    }

    [Fact]
    public void ParseRefusesOversizeBadRidAndWrongChannel()
    {
        // A string rid is accepted. The later cases show that a numeric or null rid turns the
        // whole message into Undefined.
        Assert.Equal(JsonValueKind.Object, Wire.Parse("""{"t":"pong","n":1,"serverTime":5,"rid":"r"}""", presence: true).ValueKind);
        // 6,000 three-byte characters are under 16,384 chars but over 16,384 bytes.
        var wide = $$"""{"t":"pong","n":1,"serverTime":5,"x":"{{new string('€', 6000)}}"}""";
        Assert.Equal(JsonValueKind.Undefined, Wire.Parse(wide, presence: true).ValueKind);
        Assert.Equal(JsonValueKind.Undefined, Wire.Parse("""{"t":"pong","n":1,"serverTime":5,"rid":7}""", presence: true).ValueKind);
        Assert.Equal(JsonValueKind.Undefined, Wire.Parse("""{"t":"pong","n":1,"serverTime":5,"rid":null}""", presence: true).ValueKind);
        // With presence false an unregistered message is refused, and with presence true connected
        // is refused. Ringing off the presence channel passes only when outgoing is true.
        Assert.Equal(JsonValueKind.Undefined, Wire.Parse("""{"t":"unregistered","reason":"client"}""", presence: false).ValueKind);
        Assert.Equal(JsonValueKind.Undefined, Wire.Parse($$"""{"t":"connected","callSid":"SV{{new string('a', 32)}}"}""", presence: true).ValueKind);
        var ringing = $$"""{"t":"ringing","callSid":"SV{{new string('a', 32)}}","early":false}""";
        Assert.Equal(JsonValueKind.Undefined, Wire.Parse(ringing, presence: false).ValueKind);
        Assert.Equal(JsonValueKind.Object, Wire.Parse(ringing, presence: false, outgoing: true).ValueKind);
    }

    [Fact]
    public void ReadInviteRefusesForeignUuidAndSeventeenthParam()
    {
        var read = (string json) => Wire.ReadInvite(JsonDocument.Parse(json).RootElement);
        Assert.NotNull(read(InviteJson(Wire.CallUuid(Parent), 15)));
        // A uuid derived from a CA sid other than the invite's parentCallSid is refused.
        Assert.Null(read(InviteJson(Wire.CallUuid("CA" + new string('f', 32)))));
        // Sixteen extra entries plus parentCallSid make seventeen, one more than the 16 accepted
        // above.
        Assert.Null(read(InviteJson(Wire.CallUuid(Parent), 16)));
    }

    /// <summary>
    /// The cases show formatting removed with a leading plus kept, everything from a comma, p or w
    /// dropped, and Arabic-Indic digits turned into ASCII. They also show 112, 911 and 9115 refused
    /// while the longer 1125551 passes.
    /// </summary>
    [Theory]
    [InlineData("+1 (555) 123-4567 ext 9", "+15551234567")]
    [InlineData("5551234,99", "5551234")]
    [InlineData("5551234p99", "5551234")]
    [InlineData("5551234w99", "5551234")]
    [InlineData("٥٥٥١٢٣٤", "5551234")]
    [InlineData("1234", "1234")]
    [InlineData("112", null)]
    [InlineData("911", null)]
    [InlineData("9115", null)]
    [InlineData("1125551", "1125551")]
    public void DialNumberNormalisesAndRefusesShortEmergencyNumbers(string input, string? expected) =>
        Assert.Equal(expected, Wire.DialNumber(input));

    [Fact]
    public void FirstCutsSdkAndResumeCarriesTokenWithoutAppOrOs()
    {
        // A 40-character SdkVersion comes back as its first 32 characters in sdk.
        var device = new DeviceInfo("d", "app", "os") { SdkVersion = new string('9', 40) };
        var register = JsonDocument.Parse(Wire.First("register", device, "p1", "ticket")).RootElement;
        Assert.Equal(new string('9', 32), register.GetProperty("sdk").GetString());
        Assert.Equal("ticket", register.GetProperty("ticket").GetString());
        Assert.Equal("app", register.GetProperty("app").GetString());
        var resume = JsonDocument.Parse(Wire.First("resume", device, "a1", "token", "SV1")).RootElement;
        Assert.Equal("token", resume.GetProperty("resumeToken").GetString());
        Assert.False(resume.TryGetProperty("ticket", out _));
        Assert.False(resume.TryGetProperty("app", out _));
        Assert.False(resume.TryGetProperty("os", out _));
    }

    [Fact]
    public void VoiceExceptionNamesListedAndUnlistedCodes()
    {
        Assert.StartsWith("BadRequest", new VoiceException(31400, "no").Message);
        Assert.StartsWith("UnknownError", new VoiceException(12345, null).Message);
    }
}
