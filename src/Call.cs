namespace BrideDex;

/// <summary>
/// One call: its signalling and its media. Events run under the client's gate.
/// </summary>
public sealed class Call
{
    private readonly object _gate;
    private readonly CallSession _session;
    private readonly ICallMedia _media;
    private readonly CancellationTokenSource _ending = new();
    private bool _signallingLost, _ended;

    internal Call(object gate, CallSession session, ICallMedia media, Invite? invite)
    {
        _gate = gate;
        _session = session;
        _media = media;
        Invite = invite;
        session.Join += grant => _ = Join(grant);
        session.Ringing += () => Ringing?.Invoke();
        session.Connected += () => Connected?.Invoke();
        session.SignallingLost += () => { _signallingLost = true; SignallingLost?.Invoke(); };
        session.Ended += End;
        // The far side left the room.
        media.Disconnected += () => { lock (_gate) Hangup(remote: true); };
    }

    public string Id => _session.Id;
    /// <summary>The invite of an incoming call; null on an outgoing one.</summary>
    public Invite? Invite { get; }
    public event Action? Ringing;
    public event Action? Connected;
    /// <summary>The call server can't be reached; the call goes on with its media alone.</summary>
    public event Action? SignallingLost;
    public event Action<CallEnd>? Ended;

    public void Answer() { lock (_gate) _session.Answer(); }
    public void Reject() { lock (_gate) _session.Hangup(true); }
    public void Hangup() { lock (_gate) Hangup(remote: false); }
    public bool SendDigits(string digits) { lock (_gate) return _session.SendDigits(digits); }
    public void SetMuted(bool muted) => _media.SetMuted(muted);

    private void Hangup(bool remote)
    {
        // Without signalling, nobody else can end the call.
        if (_signallingLost) End(new(remote ? "remote_hangup" : "hangup"));
        else _session.Hangup(false);
    }

    private async Task Join(MediaGrant grant)
    {
        // Keeps the native calls off the thread that holds the gate.
        await Task.Yield();
        try
        {
            await _media.PrepareAsync(_ending.Token).ConfigureAwait(false);
            await _media.ConnectAsync(grant, _ending.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            Hangup();
        }
    }

    private void End(CallEnd end)
    {
        if (_ended) return;
        _ended = true;
        _ending.Cancel();
        _media.Dispose();
        Ended?.Invoke(end);
    }
}
