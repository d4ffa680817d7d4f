namespace BrideDex;

/// <summary>Carries one call's audio; the app's factory makes one for each call.</summary>
public interface ICallMedia : IDisposable
{
    Task PrepareAsync(CancellationToken cancellationToken);
    Task ConnectAsync(MediaGrant grant, CancellationToken cancellationToken);
    void SetMuted(bool muted);
    /// <summary>The far side left the media room.</summary>
    event Action? Disconnected;
}

/// <summary>The app's audio device: 10 ms frames of 160 mono samples at 16 kHz each way.</summary>
public interface IVoicePcm : IDisposable
{
    void Open(Action<short[]> capture);
    void Play(short[] frame);
}
