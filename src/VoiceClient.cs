namespace BrideDex;

/// <summary>
/// The SDK's entry point: registers this device for calls and makes calls. Presence and every
/// call share one gate, which each public member takes before calling in.
/// </summary>
public sealed class VoiceClient
{
    private readonly object _gate = new();
    private readonly DeviceInfo _device;
    private readonly Func<CancellationToken, Task<PresenceGrant>> _register;
    private readonly Func<ICallMedia> _media;
    private readonly TimeProvider _time;
    private readonly Func<string, ISignalSocket> _sockets;
    private readonly Presence _presence;

    /// <param name="device">This device.</param>
    /// <param name="register">Fetches a grant from the app's backend; also used to dial.</param>
    /// <param name="media">Makes the media of one call, for example a LiveKitCallMedia.</param>
    public VoiceClient(DeviceInfo device, Func<CancellationToken, Task<PresenceGrant>> register, Func<ICallMedia> media)
        : this(device, register, media, TimeProvider.System, url => new SignalSocket(url), Random.Shared.NextDouble) { }

    internal VoiceClient(DeviceInfo device, Func<CancellationToken, Task<PresenceGrant>> register, Func<ICallMedia> media,
        TimeProvider time, Func<string, ISignalSocket> sockets, Func<double> random)
    {
        _device = device;
        _register = register;
        _media = media;
        _time = time;
        _sockets = sockets;
        _presence = new Presence(_gate, device, register, time, sockets, random);
        _presence.Changed += state => StateChanged?.Invoke(state);
        _presence.Error += error => Error?.Invoke(error);
        _presence.Incoming += OnInvite;
    }

    public PresenceState State { get { lock (_gate) return _presence.State; } }
    public event Action<PresenceState>? StateChanged;
    public event Action<VoiceException>? Error;
    public event Action<Call>? Incoming;

    public void Register() { lock (_gate) _presence.Start(); }
    public void Unregister() { lock (_gate) _presence.Stop(); }
    /// <summary>Reconnects at once, for example after the network came back.</summary>
    public void Wake() { lock (_gate) _presence.Wake(); }

    /// <summary>Dials a typed number.</summary>
    /// <exception cref="VoiceException">31400 for a number that can't be dialled, 31201 for no grant.</exception>
    public async Task<Call> ConnectAsync(string number, CancellationToken cancellationToken)
    {
        var to = Wire.DialNumber(number) ?? throw new VoiceException(31400, "This number cannot be dialled");
        var grant = await _register(cancellationToken).ConfigureAwait(false)
            ?? throw new VoiceException(31201, "This device may not make calls now");
        lock (_gate)
        {
            var session = new CallSession(_gate, _device, "SV" + Guid.NewGuid().ToString("N"), grant.Ticket, grant.Signal, to, _time, _sockets);
            var call = new Call(_gate, session, _media(), null);
            // Only an incoming call has a ring deadline of its own.
            session.Start(TimeSpan.Zero);
            return call;
        }
    }

    private void OnInvite(Invite invite)
    {
        var session = new CallSession(_gate, _device, invite.Id, invite.Ticket, invite.Signal, null, _time, _sockets);
        var call = new Call(_gate, session, _media(), invite);
        // Attaches at once, so that a caller's cancel reaches the call while it rings. The ring
        // ends at exp by the server's clock.
        var serverNow = _time.GetUtcNow().ToUnixTimeMilliseconds() + _presence.ClockOffset;
        session.Start(TimeSpan.FromMilliseconds(invite.Exp * 1000 - serverNow));
        Incoming?.Invoke(call);
    }
}
