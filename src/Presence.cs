/*
 * Keeps this device registered for incoming calls over a signalling socket. Connect reuses a
 * stored grant or fetches one through GetGrant, then Open creates a socket and sends the register
 * message. Socket callbacks and every timer take the shared lock, and callbacks from a socket that
 * is no longer current are ignored. Once registered, pings and a refresh timer keep it alive;
 * Closed turns each disconnect into either an error and teardown or a retry with jittered backoff.
 */
using System.Text.Json;

namespace BrideDex;

internal sealed class Presence(object gate, DeviceInfo device,
    Func<CancellationToken, Task<PresenceGrant>> register, TimeProvider time,
    Func<string, ISignalSocket> sockets, Func<double> random) {
    private readonly object _gate = gate;
    private readonly DeviceInfo _device = device;
    private readonly Func<CancellationToken, Task<PresenceGrant>> _register = register;
    private readonly TimeProvider _time = time;
    private readonly Func<string, ISignalSocket> _sockets = sockets;
    private readonly Func<double> _random = random;
    private readonly Deadline _open = new(gate, time);
    private readonly Deadline _ping = new(gate, time);
    private readonly Deadline _pong = new(gate, time);
    private readonly Deadline _refresh = new(gate, time);
    private readonly Deadline _retry = new(gate, time);
    private int _heartbeat = 10;
    private CancellationTokenSource? _lifetime;
    private ISignalSocket? _socket;
    private PresenceGrant? _grant;
    private string? _unregistered;
    private VoiceException? _fatal;
    /// <summary>
    /// Starts far in the past, halved so Now - _lastWake cannot overflow, which lets the first Wake
    /// pass the 2 s debounce.
    /// </summary>
    private long _lastWake = long.MinValue / 2;
    private bool _stopping;
    private int _rid, _retryIndex, _refusals;
    private long _pingNumber, _clockOffset, _lastTick;
    private long? _awaitingPong;

    internal PresenceState State { get; private set; }
    internal long ClockOffset => _clockOffset;
    internal event Action<PresenceState>? Changed;
    internal event Action<Invite>? Incoming;
    internal event Action<VoiceException>? Error;
    private long Now => _time.GetUtcNow().ToUnixTimeMilliseconds();
    private double ServerNow => Now + _clockOffset;
    private string Rid() => $"p{++_rid}";

    internal void Start() {
        // A second Start while running does nothing; a graceful stop still under way is cut short
        // and a fresh session begins.
        if (_lifetime is not null && !_stopping) return;
        if (_stopping) StopNow();
        _lifetime = new();
        _retryIndex = _refusals = 0;
        _lastTick = Now;
        Connect();
    }

    internal void Wake() {
        if (_lifetime is null || _stopping || Now - _lastWake < 2_000) return;
        _lastWake = Now;
        // Replacing the lifetime before cancelling the old one makes any in-flight GetGrant see
        // its token cancelled and drop its result.
        var old = _lifetime;
        _lifetime = new();
        old.Cancel(); old.Dispose();
        Detach(4000);
        _retry.Stop();
        _retryIndex = _refusals = 0;
        _grant = null;
        _lastTick = Now;
        Connect();
    }

    internal void Stop() {
        if (_stopping) return;
        if (State != PresenceState.Registered || _socket is null) { StopNow(); return; }
        _stopping = true;
        _refresh.Stop(); _ping.Stop(); _pong.Stop();
        _socket.Send(JsonSerializer.Serialize(new { t = "unregister", rid = Rid() }));
        // Receive calls StopNow on the unregistered reply; this 5 s deadline ends the stop if no
        // reply comes.
        _open.Arm(TimeSpan.FromSeconds(5), StopNow);
    }

    private void Connect() {
        SetState(PresenceState.Registering);
        var grant = _grant;
        // ExpiresAt is in server seconds: expiry at 1000 s with server time 950 000 ms leaves 50
        // s, under the 60 s margin, so a new grant is fetched.
        if (grant is { ExpiresAt: var expires } && expires * 1000d - ServerNow >= 60_000) {
            Open(grant); return;
        }
        if (_lifetime is { } lifetime) _ = GetGrant(lifetime.Token, null, 0);
    }

    private async Task GetGrant(CancellationToken lifetime, ISignalSocket? refreshing, int retry) {
        PresenceGrant? grant = null;
        VoiceException? failure = null;
        await Task.Yield();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        // This 20 s timeout ends in an OperationCanceledException while the lifetime is still
        // live, so the general catch reports it as 31005.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        try {
            grant = await _register(timeout.Token).WaitAsync(timeout.Token).ConfigureAwait(false);
            if (grant is not null && !(Wire.Signal(grant.Signal) && Wire.Bounded(grant.Ticket, 4096)
                && grant.RefreshAt < grant.ExpiresAt)) failure = new VoiceException(31400, "The presence grant could not be read");
        } catch (VoiceException exception) { failure = exception; }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
        catch (Exception) { failure = new VoiceException(31005, "Could not reach the registrar"); }
        lock (_gate) {
            // Results are dropped if a newer start or wake replaced the lifetime, a stop is under
            // way, or the refreshing socket was replaced.
            if (lifetime.IsCancellationRequested || _stopping || refreshing != null && refreshing != _socket) return;
            if (failure is not null) {
                // These codes mean retrying cannot help; a first attempt tears down, while a
                // failed refresh only reports and leaves the current registration running.
                if (failure.Code is 20101 or 20104 or 31201 or 31400) {
                    if (refreshing is null) StopNow();
                    Error?.Invoke(failure);
                } else if (refreshing is not null) _refresh.Arm(Backoff(retry), () => { _ = GetGrant(lifetime, refreshing, retry + 1); });
                else ScheduleRetry();
            } else if (grant is null) {
                // A null grant means the device is refused; during a refresh the registration is
                // still live, so it is unregistered gracefully.
                if (refreshing is null) StopNow(); else Stop();
                Error?.Invoke(new VoiceException(31201, "This device may not take calls now"));
            } else {
                _grant = grant;
                if (refreshing is null) Open(grant);
                else {
                    // A refresh re-registers on the existing socket; if no registered reply stops
                    // _open within 10 s, the socket is dropped.
                    refreshing.Send(Wire.First("register", _device, Rid(), grant.Ticket));
                    _open.Arm(TimeSpan.FromSeconds(10), () => Closed(4000));
                }
            }
        }
    }

    private void Open(PresenceGrant grant) {
        Detach(4000);
        var socket = _sockets(grant.Signal);
        // Reset so an unregistered reason, fatal error or ping number from the previous socket
        // cannot carry over.
        _socket = socket; _unregistered = null; _fatal = null; _pingNumber = 0;
        ArmOpen();
        socket.Start(() => OnSocket(socket, () => {
            socket.Send(Wire.First("register", _device, Rid(), grant.Ticket));
            ArmOpen();
        }), text => OnSocket(socket, () => Receive(text)),
            code => OnSocket(socket, () => Closed(code)));
    }

    private void ArmOpen() => _open.Arm(TimeSpan.FromSeconds(10), () => {
        Error?.Invoke(new VoiceException(53000, "The call server did not answer the registration"));
        Closed(4000);
    });

    private void OnSocket(ISignalSocket socket, Action action) {
        lock (_gate) { if (ReferenceEquals(_socket, socket)) action(); }
    }

    private void Receive(string text) {
        var message = Wire.Parse(text, presence: true); var type = Wire.Text(message, "t");
        if (_stopping) { if (type == "unregistered") StopNow(); return; }
        switch (type) {
            case "registered" when Wire.Text(message, "deviceId") == _device.Id:
                // The offset turns local milliseconds into server time: server 1 000 500 against
                // local 1 000 000 gives 500.
                _clockOffset = Wire.Number(message, "serverTime") - Now;
                var expires = Wire.Number(message, "expiresAt");
                if (_grant != null) _grant = _grant with { ExpiresAt = expires, RefreshAt = expires - 60 };
                _heartbeat = (int)Math.Min(Wire.Number(message, "heartbeatSec"), 3600); _open.Stop(); _pong.Stop(); _awaitingPong = null; _refusals = _retryIndex = 0; _lastTick = Now; SchedulePing();
                // Refresh fires 60 s before expiry, clamped to between now and one day: expiry at
                // 1000 s with server time 700 000 ms gives 240 s.
                _refresh.Arm(TimeSpan.FromMilliseconds(Math.Clamp((expires - 60) * 1000d - ServerNow, 0, 86_400_000)), () => {
                    var lifetime = _lifetime; var socket = _socket; if (lifetime != null && socket != null) _ = GetGrant(lifetime.Token, socket, 0);
                }); SetState(PresenceState.Registered); break;
            case "pong":
                _clockOffset = Wire.Number(message, "serverTime") - Now;
                // Only the reply to the outstanding ping clears the pong deadline; stale replies
                // still update the clock.
                if (_awaitingPong == Wire.Number(message, "n")) { _awaitingPong = null; _pong.Stop(); }
                break;
            case "invite" when State == PresenceState.Registered && Wire.ReadInvite(Wire.Get(message, "ssv")) is { } invite
                && invite.Exp * 1000d > ServerNow:
                Incoming?.Invoke(invite); break;
            // The reason is kept for Closed, which acts on it when the socket closes with 1000.
            case "unregistered": _unregistered = Wire.Text(message, "reason"); break;
            case "error": if (Wire.Get(message, "fatal").ValueKind == JsonValueKind.True)
                    _fatal = new VoiceException(Wire.Code(message, "code")!.Value, Wire.Text(message, "message")); break;
        }
    }

    private void SchedulePing() {
        _ping.Arm(TimeSpan.FromSeconds(_heartbeat), () => {
            // A tick 20 s or more behind its heartbeat means the process was suspended; reconnect
            // from scratch.
            if (Now - _lastTick >= _heartbeat * 1000L + 20_000) { Wake(); return; }
            _lastTick = Now;
            if (_awaitingPong is null) {
                // At most one ping is outstanding; no pong within 5 s closes the socket as lost.
                var number = _pingNumber++; _awaitingPong = number;
                _socket?.Send(JsonSerializer.Serialize(new { t = "ping", n = number }));
                _pong.Arm(TimeSpan.FromSeconds(5), () => Closed(4000));
            }
            SchedulePing();
        });
    }

    private void Closed(int code) {
        var wasUp = State == PresenceState.Registered;
        Detach(code);
        // Terminal closes: the stop reply, code 4409, or a normal close the server explained as
        // client or revoked.
        if (_stopping || code == 4409 || (code == 1000 && _unregistered is "client" or "revoked")) {
            StopNow();
            if (_unregistered == "revoked") Error?.Invoke(new VoiceException(53001, "The call server retired this registration"));
            return;
        }
        // 1002 always gives up, as does 1008 with a fatal code other than 20101 or 20104;
        // otherwise a 1008 gives up on the second refusal since Start, Wake or the last
        // registration.
        if (code == 1002 || (code == 1008 && (_fatal?.Code is not (null or 20101 or 20104) || ++_refusals >= 2))) {
            StopNow();
            Error?.Invoke(_fatal ?? new VoiceException(20101, "The call server refused this registration"));
            return;
        }
        // A refused or expired registration needs a new grant; other closes may reuse the stored
        // one.
        if (code == 1008 || (code == 1000 && _unregistered == "expired")) _grant = null;
        if (wasUp) {
            SetState(PresenceState.Unregistered);
            if (code != 1000 || _unregistered != "expired") Error?.Invoke(new VoiceException(31005, "The call server stopped answering"));
        }
        ScheduleRetry();
    }

    /// <summary>
    /// Delay doubles from 100 ms to the 20 s cap, reached at attempt 8, then is scaled by 0.6 + 0.8
    /// × random: attempt 3 with random 0.5 gives 800 ms.
    /// </summary>
    private TimeSpan Backoff(int attempt) => TimeSpan.FromMilliseconds(
        Math.Min(20_000, 100 * Math.Pow(2, Math.Min(8, attempt))) * (0.6 + 0.8 * _random()));
    private void ScheduleRetry() => _retry.Arm(Backoff(_retryIndex++), Connect);

    private void SetState(PresenceState state) { if (State == state) return; State = state; Changed?.Invoke(state); }

    private void Detach(int code) {
        // Cleared before Close so the closing socket's callbacks fail the OnSocket check.
        var socket = _socket; _socket = null;
        _open.Stop(); _ping.Stop(); _pong.Stop(); _refresh.Stop(); _awaitingPong = null;
        socket?.Close(code);
    }

    private void StopNow() {
        var lifetime = _lifetime; _lifetime = null; lifetime?.Cancel(); lifetime?.Dispose();
        _stopping = false; _grant = null;
        _retry.Stop(); Detach(1000); SetState(PresenceState.Unregistered);
    }
}
