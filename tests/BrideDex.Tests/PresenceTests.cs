/*
 * Drives Presence with FakeSockets, a FakeTimeProvider and a grant function that counts its calls.
 * The tests check grant reuse, stop conditions, grant renewal, wake throttling, heartbeat lateness
 * and which invites are taken. Calls into Presence are made under the same _gate object passed to
 * its constructor. Next waits for the nth socket, since sockets may appear only after the grant
 * task completes.
 */
using System.Text.Json;
using Microsoft.Extensions.Time.Testing;

namespace BrideDex.Tests;

public sealed class PresenceTests
{
    private const string Parent = "CA0123456789abcdef0123456789abcdef";
    private readonly object _gate = new();
    private readonly FakeTimeProvider _time = new(DateTimeOffset.FromUnixTimeSeconds(1_000_000));
    private readonly DeviceInfo _device = new(Guid.NewGuid().ToString());
    private readonly List<FakeSocket> _sockets = [];
    private readonly List<string> _events = [];
    private Presence _presence = null!;
    private long _grantLife = 3600;
    private int _grants;
    private long Now => _time.GetUtcNow().ToUnixTimeMilliseconds();

    private async Task<FakeSocket> Start()
    {
        _presence = new Presence(_gate, _device, _ =>
        {
            Interlocked.Increment(ref _grants);
            // Each grant starts now and expires _grantLife seconds later.
            return Task.FromResult(new PresenceGrant("ws://server", "ticket", Now / 1000, Now / 1000 + _grantLife));
        }, _time, _ => { _sockets.Add(new FakeSocket()); return _sockets[^1]; }, () => 0.5);
        _presence.Changed += state => _events.Add(state.ToString());
        _presence.Error += error => _events.Add($"error {error.Code}");
        _presence.Incoming += _ => _events.Add("invite");
        lock (_gate) _presence.Start();
        return await Next(1);
    }

    private async Task<FakeSocket> Next(int count)
    {
        await LiveKitCallMediaTests.Until(() => { lock (_gate) return _sockets.Count >= count; });
        return _sockets[count - 1];
    }

    /// <summary>
    /// serverAhead puts the server's clock that many milliseconds ahead of the fake local clock.
    /// </summary>
    private void Register(FakeSocket socket, long expiresIn = 3600, int heartbeat = 3600, long serverAhead = 0)
    {
        socket.Open();
        socket.Receive(JsonSerializer.Serialize(new
            { t = "registered", deviceId = _device.Id, expiresAt = Now / 1000 + expiresIn, heartbeatSec = heartbeat, serverTime = Now + serverAhead }));
    }

    [Theory]
    [InlineData(61, 1)]
    [InlineData(59, 2)]
    public async Task AGrantIsReusedOnlyWithSixtySecondsLeft(long life, int grants)
    {
        // With 61 seconds of life left, the reconnect 100 ms after the drop reuses the grant; with
        // 59, a second grant is fetched.
        _grantLife = life;
        (await Start()).Drop(1006);
        _time.Advance(TimeSpan.FromMilliseconds(100));
        await Next(2);
        Assert.Equal(grants, _grants);
    }

    [Theory]
    [InlineData("""{"t":"error","code":31301,"message":"no","fatal":true}""", 1008, 31301)]
    [InlineData("""{"t":"unregistered","reason":"revoked"}""", 1000, 53001)]
    public async Task AFatalCodeOrRevocationStopsAtOnce(string frame, int code, int error)
    {
        var socket = await Start();
        Register(socket);
        socket.Receive(frame);
        socket.Drop(code);
        // Thirty seconds later only the first socket exists, because neither a fatal error nor a
        // revocation is retried.
        _time.Advance(TimeSpan.FromSeconds(30));
        Assert.Equal(["Registering", "Registered", "Unregistered", $"error {error}"], _events);
        Assert.Single(_sockets);
    }

    [Fact]
    public async Task ExpiryIsRetriedQuietlyAndASecondRefusalStops()
    {
        var socket = await Start();
        Register(socket);
        socket.Receive("""{"t":"unregistered","reason":"expired"}""");
        socket.Drop(1000);
        // An expired registration reconnects after 100 ms. Its first 1008 refusal is retried after
        // 200 ms with no events, and the second refusal reports error 20101. Each socket fetched a
        // fresh grant, three in all.
        _time.Advance(TimeSpan.FromMilliseconds(100));
        (await Next(2)).Drop(1008);
        _time.Advance(TimeSpan.FromMilliseconds(200));
        (await Next(3)).Drop(1008);
        Assert.Equal(["Registering", "Registered", "Unregistered", "Registering", "Unregistered", "error 20101"], _events);
        Assert.Equal(3, _grants);
    }

    [Fact]
    public async Task TheGrantIsRenewedOverTheLiveSocketWhichClosesWithoutAnAnswer()
    {
        var socket = await Start();
        Register(socket, expiresIn: 120);
        // A grant expiring in 120 seconds is renewed at 60 seconds by a second register frame on
        // the same socket. With no reply, the socket closes with 4000 ten seconds later.
        _time.Advance(TimeSpan.FromSeconds(60));
        await LiveKitCallMediaTests.Until(() => socket.Types.Count(type => type == "register") == 2);
        Assert.Null(socket.ClosedWith);
        _time.Advance(TimeSpan.FromSeconds(10));
        Assert.Equal(4000, socket.ClosedWith);
    }

    [Fact]
    public async Task WakeIsThrottledToOnceInTwoSeconds()
    {
        var first = await Start();
        // Wake closes the socket with 4000 at once, but another Wake within 2 seconds of it does
        // nothing.
        lock (_gate) _presence.Wake();
        Assert.Equal(4000, first.ClosedWith);
        var second = await Next(2);
        lock (_gate) _presence.Wake();
        Assert.Null(second.ClosedWith);
        _time.Advance(TimeSpan.FromSeconds(2));
        lock (_gate) _presence.Wake();
        Assert.Equal(4000, second.ClosedWith);
    }

    [Theory]
    [InlineData(10, 29, null)]
    [InlineData(10, 30, 4000)]
    [InlineData(30, 30, null)]
    public async Task ATickTwentySecondsBehindItsHeartbeatReconnects(int heartbeat, int late, int? closed)
    {
        var socket = await Start();
        Register(socket, heartbeat: heartbeat);
        // A tick later than heartbeat plus 20 seconds reconnects. With heartbeat 10 the limit is
        // 30 s, so 29 leaves the socket open and 30 closes it; with heartbeat 30 the limit is 50
        // s.
        _time.Advance(TimeSpan.FromSeconds(late));
        Assert.Equal(closed, socket.ClosedWith);
    }

    [Fact]
    public async Task AnInviteIsTakenOnlyWhileRegisteredAndUnexpiredByServerTime()
    {
        var socket = await Start();
        string Invite(long expiresIn) => JsonSerializer.Serialize(new { t = "invite", ssv = new
        {
            v = 1, type = "call", id = "SV" + new string('a', 32), uuid = Wire.CallUuid(Parent), from = "a", to = "client:b",
            @params = new { parentCallSid = Parent }, ticket = "t", signal = "ws://server", exp = Now / 1000 + expiresIn,
        } });
        socket.Open();
        // An invite that arrives before registered is ignored. With the server 5 seconds ahead, an
        // exp 3 seconds past local time has already passed by server time, so only the 60-second
        // invite is taken.
        socket.Receive(Invite(60));
        Register(socket, serverAhead: 5_000);
        socket.Receive(Invite(3));
        socket.Receive(Invite(60));
        Assert.Equal(["Registering", "Registered", "invite"], _events);
    }
}
