/*
 * Drives one CallSession through FakeSockets and a FakeTimeProvider, so every retry delay,
 * deadline and heartbeat is stepped by hand and checked to the millisecond. The session's socket
 * factory records each new FakeSocket, and Socket always means the newest one. Frames the test
 * feeds come from Ready or from literal JSON, and session events are collected as strings in
 * _events.
 */
using System.Text.Json;
using Microsoft.Extensions.Time.Testing;

namespace BrideDex.Tests;

/// <summary>A socket that the test opens, feeds and drops by hand.</summary>
internal sealed class FakeSocket : ISignalSocket
{
    private Action? _opened;
    private Action<string>? _received;
    private Action<int>? _closed;
    public readonly List<string> Sent = [];
    public int? ClosedWith;
    public void Start(Action opened, Action<string> received, Action<int> closed) => (_opened, _received, _closed) = (opened, received, closed);
    public void Send(string text) { lock (Sent) Sent.Add(text); }
    /// <summary>
    /// Only the first close code is kept; later Close calls leave it unchanged.
    /// </summary>
    public void Close(int code) => ClosedWith ??= code;
    public void Open() => _opened!();
    public void Receive(string frame) => _received!(frame);
    public void Drop(int code) => _closed!(code);
    /// <summary>
    /// Reads the t field of every frame sent on this socket, in order.
    /// </summary>
    public List<string?> Types { get { lock (Sent) return Sent.Select(text => JsonDocument.Parse(text).RootElement.GetProperty("t").GetString()).ToList(); } }
}

public sealed class CallSessionTests
{
    private const string Sid = "SV0123456789abcdef0123456789abcdef", Parent = "CA0123456789abcdef0123456789abcdef";
    /// <summary>
    /// The fake clock starts at Unix second 1,000,000 and moves only when a test advances it.
    /// </summary>
    private readonly FakeTimeProvider _time = new(DateTimeOffset.FromUnixTimeSeconds(1_000_000));
    private readonly List<FakeSocket> _sockets = [];
    private readonly List<string> _events = [];
    private CallSession _session = null!;
    private FakeSocket Socket => _sockets[^1];
    private long Now => _time.GetUtcNow().ToUnixTimeMilliseconds();

    private void Start(string? number = null)
    {
        _session = new CallSession(new object(), new DeviceInfo(Guid.NewGuid().ToString()), Sid, "ticket", "ws://server", number, _time,
            _ => { _sockets.Add(new FakeSocket()); return _sockets[^1]; });
        _session.Join += _ => _events.Add("join");
        _session.SignallingLost += () => _events.Add("lost");
        _session.Ended += end => _events.Add($"ended {end.Reason} {end.Code}");
        _session.Start(TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// The default heartbeat of 3600 seconds keeps pings out of tests that don't advance far.
    /// ringDeadline falls ringIn seconds after the fake clock's current time.
    /// </summary>
    private string Ready(string state, int heartbeat = 3600, long ringIn = 30) => JsonSerializer.Serialize(new
    {
        t = "ready", callSid = Sid, parentCallSid = Parent, state, from = "a", to = "b", @params = new { parentCallSid = Parent },
        ringDeadline = Now / 1000 + ringIn, resumeToken = new string('c', 32), heartbeatSec = heartbeat, serverTime = Now,
    });

    private void Attach(bool join = true, int heartbeat = 3600)
    {
        Socket.Open();
        Socket.Receive(Ready("ringing", heartbeat));
        if (join) Socket.Receive(JsonSerializer.Serialize(new { t = "join", callSid = Sid, url = "ws://media", token = "t", room = Parent, identity = "u:b" }));
    }

    /// <summary>
    /// Keeps dropping the newest socket, 4 seconds apart, until an event other than join appears or
    /// 20 drops (80 seconds) have passed.
    /// </summary>
    private void Drops(int code)
    {
        for (var i = 0; i < 20; i++)
        {
            Socket.Drop(code);
            if (_events.Any(item => item != "join")) return;
            _time.Advance(TimeSpan.FromSeconds(4));
        }
    }

    [Fact]
    public void DropsBackOffWithinOneThirtySecondWindowThenAJoinedCallLosesSignalling()
    {
        Start();
        Attach();
        var dropped = _time.GetUtcNow();
        // The first two retries come exactly 250 ms and then 500 ms after a drop; one millisecond
        // sooner, no new socket exists.
        foreach (var delay in new[] { 250, 500 })
        {
            var count = _sockets.Count;
            Socket.Drop(1006);
            _time.Advance(TimeSpan.FromMilliseconds(delay - 1));
            Assert.Equal(count, _sockets.Count);
            _time.Advance(TimeSpan.FromMilliseconds(1));
            Assert.Equal(count + 1, _sockets.Count);
        }
        Drops(1006);
        Assert.Equal(["join", "lost"], _events);
        // The whole run of retries must give up between 25 and 30 seconds after the first drop.
        Assert.InRange(_time.GetUtcNow() - dropped, TimeSpan.FromSeconds(25), TimeSpan.FromSeconds(30));
    }

    [Theory]
    [InlineData(true, 1008, "ended rejected ")]
    [InlineData(false, 1008, "ended failed 31005")]
    [InlineData(false, 1006, "ended unreachable 53001")]
    public void GivingUpReportsTheChosenIntentElseAFailure(bool reject, int code, string outcome)
    {
        Start();
        Attach(join: false);
        // A chosen reject wins over the close code and gives an empty code. Otherwise, close 1008
        // ends the call as failed 31005 and close 1006 as unreachable 53001.
        if (reject) _session.Hangup(true);
        Drops(code);
        Assert.Equal([outcome], _events);
    }

    [Fact]
    public void AttachMustBeReadyWithinEightSeconds()
    {
        Start();
        Socket.Open();
        // Once the socket opens, ready has 8 seconds to arrive: at 7,999 ms nothing happens, and
        // at 8,000 the call ends unreachable 31009.
        _time.Advance(TimeSpan.FromMilliseconds(7_999));
        Assert.Empty(_events);
        _time.Advance(TimeSpan.FromMilliseconds(1));
        Assert.Equal(["ended unreachable 31009"], _events);
    }

    [Fact]
    public void AnswerWaitsForRingingAndIsSentAgainAfterAReconnect()
    {
        Start();
        Socket.Open();
        _session.Answer();
        // With state won, no answer frame goes out; the answer waits for a ready in state ringing.
        Socket.Receive(Ready("won"));
        Assert.DoesNotContain("answer", Socket.Types);
        for (var attempt = 0; attempt < 2; attempt++)
        {
            Socket.Drop(1006);
            // One second is past both the 250 ms and 500 ms retry delays, so the next socket
            // exists. Each new FakeSocket starts with an empty Sent list, so Types lists only its
            // own frames.
            _time.Advance(TimeSpan.FromSeconds(1));
            Socket.Open();
            Socket.Receive(Ready("ringing"));
            Assert.Equal(["resume", "answer"], Socket.Types);
        }
    }

    [Fact]
    public void HangupEndsHereWhenTheServerDoesNotAnswerInFiveSeconds()
    {
        Start();
        Attach();
        _session.Hangup(false);
        Assert.Contains("hangup", Socket.Types);
        // The local end comes 5 seconds after hangup is sent, with an empty code.
        _time.Advance(TimeSpan.FromMilliseconds(4_999));
        Assert.Equal(["join"], _events);
        _time.Advance(TimeSpan.FromMilliseconds(1));
        Assert.Equal(["join", "ended hangup "], _events);
    }

    [Fact]
    public void AStalePongIsIgnoredAndAMissingPongIsADrop()
    {
        Start();
        Attach(heartbeat: 10);
        // With a 10-second heartbeat, stale pongs at 10 and 20 seconds leave the socket open. By
        // 25 seconds it is closed with 4000, and a second socket opens one second later.
        _time.Advance(TimeSpan.FromSeconds(10));
        Socket.Receive("""{"t":"pong","n":0,"serverTime":1}""");
        _time.Advance(TimeSpan.FromSeconds(10));
        Socket.Receive("""{"t":"pong","n":0,"serverTime":1}""");
        Assert.Null(Socket.ClosedWith);
        _time.Advance(TimeSpan.FromSeconds(5));
        Assert.Equal(4000, _sockets[0].ClosedWith);
        _time.Advance(TimeSpan.FromSeconds(1));
        Assert.Equal(2, _sockets.Count);
    }

    [Fact]
    public void AnOutgoingCallRingsUntilRingDeadlineAndFortySecondsMore()
    {
        Start("5551001");
        Socket.Open();
        Assert.Equal("dial", Socket.Types[0]);
        // Ringing lasts until ringDeadline plus 40 seconds, which is 30 + 40 = 70 s. At 69,999 ms
        // nothing has happened yet; at 70,000 the call ends unreachable 31005 and hangup is sent.
        Socket.Receive(Ready("won", ringIn: 30));
        _time.Advance(TimeSpan.FromMilliseconds(69_999));
        Assert.Empty(_events);
        _time.Advance(TimeSpan.FromMilliseconds(1));
        Assert.Equal(["ended unreachable 31005"], _events);
        Assert.Contains("hangup", Socket.Types);
    }
}
