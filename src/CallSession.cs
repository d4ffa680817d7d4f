/*
 * Drives the signalling for one call over sockets made by the injected factory. Start arms the
 * attach deadline, and for incoming calls (no number) the ring deadline, then opens a socket. Each
 * socket callback runs under the shared gate lock, and only while that socket is current and the
 * session is not finished. A "ready" message records server state and the resume token, restarts
 * the ping loop and flushes any pending answer, hangup or reject. Unexpected closes reconnect with
 * backoff inside a 30-second window. Ended is raised at most once.
 */
using System.Text.Json;

namespace BrideDex;

/// <summary>Owns the signalling socket and reconnection state for one call.</summary>
sealed class CallSession
{
    /// <summary>
    /// Retry delays in milliseconds, indexed by _attempt; from the fifth retry on, 4000 repeats.
    /// </summary>
    private static readonly int[] Backoff = [250, 500, 1000, 2000, 4000];
    private readonly object _gate;
    private readonly DeviceInfo _device;
    private readonly string _ticket;
    private readonly string _url;
    private readonly string? _number;
    private readonly TimeProvider _time;
    private readonly Func<string, ISignalSocket> _sockets;
    private readonly Deadline _attach, _ring, _ping, _pong, _retry, _ack;
    private ISignalSocket? _socket;
    private string? _resumeToken;
    private string? _readyState;
    private string? _intent;  // answer, hangup or reject
    /// <summary>
    /// Intent already sent on the current socket; Open resets it so the intent is sent again after
    /// a reconnect.
    /// </summary>
    private string? _sentIntent;
    /// <summary>
    /// Ping interval in seconds; replaced by heartbeatSec from each ready message, capped at 3600.
    /// </summary>
    private int _heartbeat = 10;
    /// <summary>
    /// Timestamp of the first drop in the current outage; it starts the 30-second reconnect window
    /// and is cleared by ready.
    /// </summary>
    private long? _dropAt;
    /// <summary>
    /// Number of the ping still waiting for its pong; null when none is outstanding.
    /// </summary>
    private long? _awaitingPong;
    private long _pingNumber;
    private int _attempt;
    private int _rid;
    private bool _attached, _joined, _connected, _ringing, _finished;

    internal string Id { get; }
    internal event Action<MediaGrant>? Join;
    internal event Action? Connected;
    internal event Action? Ringing;
    internal event Action? SignallingLost;
    internal event Action<CallEnd>? Ended;
    internal event Action<long>? ClockOffset;

    internal CallSession(object gate, DeviceInfo device, string id, string ticket, string url,
        string? number, TimeProvider time, Func<string, ISignalSocket> sockets)
    {
        _gate = gate;
        _device = device;
        Id = id;
        _ticket = ticket;
        _url = url;
        _number = number;
        _time = time;
        _sockets = sockets;
        _attach = new Deadline(gate, time);
        _ring = new Deadline(gate, time);
        _ping = new Deadline(gate, time);
        _pong = new Deadline(gate, time);
        _retry = new Deadline(gate, time);
        _ack = new Deadline(gate, time);
    }

    /// <summary>
    /// A finished session, or one that already has a socket, ignores Start. The 8-second attach
    /// deadline covers the first connect; outgoing calls arm their ring deadline from ready
    /// instead.
    /// </summary>
    internal void Start(TimeSpan ringRemaining)
    {
        if (_finished || _socket != null) return;
        _attach.Arm(TimeSpan.FromSeconds(8), () => Finish(new("unreachable", 31009, null, null)));
        if (_number is null)
        {
            _ring.Arm(ringRemaining, () => Finish(new("deadline", 31008, null, null)));
        }
        Open();
    }

    /// <summary>
    /// Only incoming calls can answer, and only before any other intent; Flush holds the answer
    /// until the ready state is "ringing".
    /// </summary>
    internal void Answer()
    {
        if (_finished || _intent is not null || _number is not null) return;
        _intent = "answer";
        Flush();
    }

    /// <summary>
    /// A hangup or reject can replace a pending answer but not an earlier hangup or reject. If the
    /// server has not ended the call within 5 seconds, the ack deadline ends it locally.
    /// </summary>
    internal void Hangup(bool reject)
    {
        if (_finished || _intent is "reject" or "hangup") return;
        _intent = reject ? "reject" : "hangup";
        Flush();
        _ack.Arm(TimeSpan.FromSeconds(5), () => Finish(new(reject ? "rejected" : "hangup", null, null, null)));
    }

    /// <summary>
    /// Digits are sent only on connected outgoing calls whose ready state is "won" (set by join)
    /// and which match Wire.Digits; otherwise false is returned and nothing is sent.
    /// </summary>
    internal bool SendDigits(string digits)
    {
        if (_number is null || _finished || !_connected || _readyState != "won" || !Wire.Digits.IsMatch(digits)) return false;
        _socket?.Send(JsonSerializer.Serialize(new { t = "dtmf", cs = Id, digits, rid = Rid() }));
        return true;
    }

    /// <summary>
    /// Request ids run "a1", "a2", … and keep counting across reconnects.
    /// </summary>
    private string Rid() => "a" + ++_rid;

    /// <summary>
    /// Callbacks from a replaced socket are dropped by OnSocket because they no longer match
    /// _socket. Ping numbering restarts on each socket.
    /// </summary>
    private void Open()
    {
        var socket = _sockets(_url);
        _socket = socket;
        _sentIntent = null;
        _pingNumber = 0;
        socket.Start(
            () => OnSocket(socket, () =>
            {
                // Once any ready message has supplied a resume token, every reconnect resumes
                // instead of attaching or dialling again.
                string op = _resumeToken is not null ? "resume" : _number is null ? "attach" : "dial";
                socket.Send(Wire.First(op, _device, Rid(), _resumeToken ?? _ticket, Id, op == "dial" ? _number : null));
                // A hangup requested on an outgoing call before ready is sent straight after the
                // dial, because Flush waits for a ready state.
                if (op == "dial" && _intent == "hangup") SendIntent();
                SchedulePing();
            }),
            text => OnSocket(socket, () => Receive(text)),
            code => OnSocket(socket, () => Closed(code))
        );
    }

    private void OnSocket(ISignalSocket socket, Action action)
    {
        lock (_gate) { if (ReferenceEquals(_socket, socket) && !_finished) action(); }
    }

    private void Receive(string text)
    {
        var update = Wire.Parse(text, presence: false, outgoing: _number != null);
        // Messages that parse to Undefined are dropped, and so are messages whose callSid names
        // another call; messages with no callSid pass.
        if (update.ValueKind == JsonValueKind.Undefined || Wire.Text(update, "callSid") is { } sid && sid != this.Id) return;
        string? type = Wire.Text(update, "t");
        // Offset is serverTime minus local Unix milliseconds; a server time of 5_000_200 against a
        // local 5_000_000 reports +200.
        if (type == "pong" || type == "ready") ClockOffset?.Invoke(Wire.Number(update, "serverTime") - _time.GetUtcNow().ToUnixTimeMilliseconds());
        switch (type)
        {
            // Only the pong for the outstanding ping clears the pong deadline; stale pongs are
            // ignored.
            case "pong" when _awaitingPong == Wire.Number(update, "n"):
                _awaitingPong = null;
                _pong.Stop();
                break;
            case "ready":
                _readyState = Wire.Text(update, "state");
                _resumeToken = Wire.Text(update, "resumeToken");
                _heartbeat = (int)Math.Min(Wire.Number(update, "heartbeatSec"), 3600);
                _attempt = 0;
                _dropAt = null;
                _attach.Stop();
                _attached = true;
                _pong.Stop();
                _awaitingPong = null;
                SchedulePing();
                if (_number != null && !_connected)
                {
                    // For example, ringDeadline 1_700_000_060 (seconds) with serverTime
                    // 1_700_000_000_000 (ms) gives 60_000, clamped to 0–3_600_000, plus a 40_000
                    // grace: 100_000 ms.
                    double remaining = Math.Clamp(Wire.Number(update, "ringDeadline") * 1000.0 - Wire.Number(update, "serverTime"), 0, 3_600_000) + 40_000;
                    _ring.Arm(TimeSpan.FromMilliseconds(remaining),
                        () => { Hangup(false); Finish(new("unreachable", 31005, null, null)); });
                }
                Flush();
                break;
            // A join is accepted only after ready. It sets the ready state to "won", which
            // SendDigits requires, and ends the incoming ring deadline.
            case "join" when _attached:
                _joined = true; _readyState = "won";
                if (_number is null) _ring.Stop();
                Join?.Invoke(new(Wire.Text(update, "url"), Wire.Text(update, "token"),
                    Wire.Text(update, "room"), Wire.Text(update, "identity")));
                break;
            // Ringing is raised at most once, only after join and before connect.
            case "ringing" when _joined && !_ringing && !_connected:
                _ringing = true;
                Ringing?.Invoke();
                break;
            case "connected" when _joined && !_connected:
                _connected = true;
                _ring.Stop();
                Connected?.Invoke();
                break;
            case "cancel":
                Finish(new(Wire.Text(update, "reason"), 31008, null, null));
                break;
            case "ended":
                Finish(new(Wire.Text(update, "reason"), Wire.Code(update, "code"), Wire.Code(update, "sip"), Wire.Code(update, "q850"), Wire.Text(update, "refusal")));
                break;
            // Errors not flagged fatal are ignored.
            case "error" when Wire.Get(update, "fatal").ValueKind == JsonValueKind.True:
                Finish(new("failed", Wire.Code(update, "code"), null, null));
                break;
        }
    }

    private void Flush()
    {
        // Sends only when this socket has seen ready, an intent exists and it differs from what
        // this socket already sent.
        if (_readyState is null || _intent is null || _intent == _sentIntent) return;
        if (_intent == "answer" && _readyState != "ringing") return;
        SendIntent();
    }

    private void SendIntent()
    {
        _socket?.Send(JsonSerializer.Serialize(new { t = _intent, cs = Id, rid = Rid() }));
        _sentIntent = _intent;
    }

    private void SchedulePing()
    {
        // On each heartbeat tick a ping goes out only if none is outstanding, and then the timer
        // re-arms itself. A pong missing for 5 seconds counts as close code 4000, which takes the
        // reconnect path.
        _ping.Arm(TimeSpan.FromSeconds(_heartbeat), () =>
        {
            if (_awaitingPong is null)
            {
                long value = _pingNumber++;
                _awaitingPong = value;
                _socket?.Send(JsonSerializer.Serialize(new { t = "ping", n = value }));
                _pong.Arm(TimeSpan.FromSeconds(5), () => Closed(4000));
            }
            SchedulePing();
        });
    }

    private void Closed(int code)
    {
        Detach(code);
        // These close codes never retry.
        if (code is 1000 or 1002 or 1008 or 4409) { GiveUp(code); return; }
        TimeSpan delay = TimeSpan.FromMilliseconds(Backoff[Math.Min(_attempt++, Backoff.Length - 1)]);
        // For example, a drop 26 s into an outage with a 1000 ms delay leaves a 4 s window, so it
        // retries; at 29.5 s it gives up.
        TimeSpan window = TimeSpan.FromSeconds(30) - _time.GetElapsedTime(_dropAt ??= _time.GetTimestamp());
        if (window < delay) { GiveUp(null); return; }
        _retry.Arm(delay, Open);
        // After a previous attach, the reconnect must reach ready within what is left of the
        // window.
        if (_attached) _attach.Arm(window, () => GiveUp(null));
    }

    /// <summary>
    /// A pending hangup or reject ends the call as that intent. A joined call stops without raising
    /// Ended and raises SignallingLost. Otherwise an exhausted window ends with 53001, and a
    /// terminal close code ends with 31005.
    /// </summary>
    private void GiveUp(int? code)
    {
        if (_intent is "reject" or "hangup")
        {
            Finish(new(_intent == "reject" ? "rejected" : "hangup", null, null, null));
        }
        else if (_joined)
        {
            Stop();
            SignallingLost?.Invoke();
        }
        else
        {
            Finish(code is null ? new("unreachable", 53001, null, null) : new("failed", 31005, null, null));
        }
    }

    /// <summary>
    /// _socket is cleared before Close so the old socket's callbacks are ignored; clearing
    /// _readyState makes Flush wait for the next ready.
    /// </summary>
    private void Detach(int code)
    {
        var socket = _socket;
        _socket = null;
        _readyState = null;
        _ping.Stop();
        _pong.Stop();
        _awaitingPong = null;
        socket?.Close(code);
    }

    private void Finish(CallEnd end)
    {
        // Repeated calls are ignored, so only the first end reason is reported.
        if (_finished) return;
        Stop();
        Ended?.Invoke(end);
    }

    /// <summary>
    /// Sets _finished so later callbacks, Start and Finish do nothing; Stop itself never raises
    /// Ended.
    /// </summary>
    internal void Stop()
    {
        _finished = true;
        _attach.Stop();
        _ring.Stop();
        _retry.Stop();
        _ack.Stop();
        Detach(1000);
    }
}
