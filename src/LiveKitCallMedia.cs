/*
 * Bridges a local PCM device to a LiveKit room through the LiveKit FFI. Captured microphone frames
 * are queued, cleaned by an audio processor with echo cancellation and noise suppression, and
 * published as a mono 16 kHz track. Each subscribed remote audio track gets a native stream whose
 * frames feed the processor's reverse path and are then played. PrepareAsync must run before
 * ConnectAsync. Both of them, and Release, serialize on a lifecycle semaphore, while `_gate`
 * guards the mute state, the handles and the stream map shared by the capture loop and the FFI
 * callbacks. Disconnected fires when the room ends, when the remote audio has all gone, or when a
 * send fails.
 */
using Google.Protobuf;
using LiveKit.Proto;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace BrideDex;

public sealed class LiveKitCallMedia : ICallMedia, IDisposable
{
    IVoicePcm _pcm;
    public const int SampleRate = 16000;
    /// <summary>
    /// 160 samples at 16000 Hz is 10 ms, matching the 10 ms FrameSizeMs requested for remote
    /// streams. Frames of any other size are skipped in both directions.
    /// </summary>
    public const int FrameSamples = 160;
    readonly object _gate = new();
    readonly SemaphoreSlim _lifecycle = new(1);
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Holds at most eight frames (80 ms). When the sender falls behind, the oldest frame is
    /// discarded, so the device callback never blocks and latency stays capped.
    /// </summary>
    readonly Channel<short[]> _capture = Channel.CreateBounded<short[]>(new BoundedChannelOptions(8) { SingleReader = true, FullMode = BoundedChannelFullMode.DropOldest });
    /// <summary>
    /// Keyed by track sid. The participant identity is kept so that a participant leaving can drop
    /// all of its streams.
    /// </summary>
    readonly Dictionary<string, (ulong Stream, ulong Track, string Participant)> _streams = new(StringComparer.Ordinal);
    Ffi? _ffi;
    ulong _room;
    ulong _participant;
    ulong _audioSource;
    ulong _mic;
    ulong _publication;
    ulong _apm;
    Task? _microphoneLoop;
    bool _muted;
    bool _disposed;
    /// <summary>
    /// Set once remote audio has been subscribed, so a participant leaving only ends the call after
    /// audio actually arrived.
    /// </summary>
    bool _hadRemoteAudio;
    public event Action? Disconnected;
    public LiveKitCallMedia(IVoicePcm pcm) { _pcm = pcm; }
    public async Task PrepareAsync(CancellationToken cancellationToken)
    {
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            _ffi = Ffi.Shared;
            var response = Ffi.Request(new FfiRequest
            {
                NewApm = new NewApmRequest
                {
                    EchoCancellerEnabled = true,
                    NoiseSuppressionEnabled = true,
                    HighPassFilterEnabled = true,
                    GainControllerEnabled = false
                }
            });
            _apm = response.NewApm.Apm.Handle.Id;
            // Gives the echo canceller the expected delay between played and captured audio.
            var delay = Ffi.Request(new FfiRequest { ApmSetStreamDelay = new ApmSetStreamDelayRequest { ApmHandle = _apm, DelayMs = 40 } });
            if (delay.ApmSetStreamDelay.HasError)
                throw new InvalidOperationException("LiveKit could not set the audio processing delay.");
            // The device callback only attempts a write. With DropOldest, a full queue never
            // stalls capture.
            _pcm.Open(frame => { _capture.Writer.TryWrite(frame); });
        }
        finally { _lifecycle.Release(); }
    }
    public async Task ConnectAsync(MediaGrant grant, CancellationToken cancellationToken)
    {
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Ffi ffi = _ffi ?? throw new InvalidOperationException("LiveKit media was not prepared.");
            var connect = await ffi.RequestAsync(id => new FfiRequest { Connect = new ConnectRequest { Url = grant.Url, Token = grant.Token, RequestAsyncId = id, Options = new RoomOptions { AutoSubscribe = true } } }, cancellationToken).ConfigureAwait(false);
            var result = connect.Connect?.Result ?? throw new InvalidOperationException("Could not join the LiveKit room.");
            _room = result.Room.Handle.Id;
            _participant = result.LocalParticipant.Handle.Id;
            // Participant handles returned with the connect result are released at once, because
            // only the local participant handle is kept.
            foreach (var participant in result.Participants)
                Ffi.DropOwned(participant);
            // The handler is registered before signalling readiness, so events released by
            // ReadyForRoomEvent find a handler.
            ffi.Rooms[_room] = OnRoom;
            Ffi.Request(new FfiRequest { ReadyForRoomEvent = new ReadyForRoomEventRequest { RoomHandle = _room } });
            var source = Ffi.Request(new FfiRequest { NewAudioSource = new NewAudioSourceRequest { Type = AudioSourceType.AudioSourceNative, SampleRate = SampleRate, NumChannels = 1, QueueSizeMs = 0 } });
            _audioSource = source.NewAudioSource.Source.Handle.Id;
            lock (_gate)
            {
                // Done under `_gate` so a concurrent SetMuted either sees `_mic` as zero or
                // applies to the new track. ApplyMute also pushes any mute chosen before
                // connecting.
                _mic = Ffi.Request(new FfiRequest { CreateAudioTrack = new CreateAudioTrackRequest { Name = "microphone", SourceHandle = _audioSource } }).CreateAudioTrack.Track.Handle.Id;
                ApplyMute();
            }
            var publish = await ffi.RequestAsync(id => new FfiRequest { PublishTrack = new PublishTrackRequest { RequestAsyncId = id, LocalParticipantHandle = _participant, TrackHandle = _mic, Options = new TrackPublishOptions { Source = TrackSource.SourceMicrophone } } }, cancellationToken).ConfigureAwait(false);
            _publication = publish.PublishTrack?.Publication?.Handle.Id ?? throw new InvalidOperationException("Could not publish the microphone.");
            // Frames captured between prepare and publish are discarded, so the track does not
            // start with stale audio.
            while (_capture.Reader.TryRead(out _)) { }
            _microphoneLoop = SendAudio(ffi);
        }
        catch (Exception exception)
        {
            // The exception is captured so that the partial room can be torn down first and the
            // exception then rethrown with its original stack.
            var captured = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception);
            await ReleaseRoom().ConfigureAwait(false);
            captured.Throw();
        }
        finally { _lifecycle.Release(); }
    }
    /// <summary>
    /// The mute flag is always recorded. The FFI call happens only when not disposed and a track
    /// exists.
    /// </summary>
    public void SetMuted(bool muted) { lock (_gate) { _muted = muted; if (!_disposed) ApplyMute(); } }
    void ApplyMute() { if (_mic != 0) Ffi.Request(new FfiRequest { LocalTrackMute = new LocalTrackMuteRequest { TrackHandle = _mic, Mute = _muted } }); }
    async Task SendAudio(Ffi ffi)
    {
        try
        {
            await foreach (var frame in _capture.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
            {
                if (frame.Length != FrameSamples) continue;
                lock (_gate)
                {
                    if (_disposed) break;
                    // A muted frame is zeroed rather than skipped, so the source keeps receiving
                    // frames at a steady 10 ms rate.
                    if (_muted) Array.Clear(frame);
                    Process(frame, false);
                }
                // The array is pinned because native code reads it through the raw pointer during
                // the async request. It is unpinned only after the response arrives.
                var pin = GCHandle.Alloc(frame, GCHandleType.Pinned);
                try
                {
                    var pointer = (ulong)pin.AddrOfPinnedObject();
                    var response = await ffi.RequestAsync(id => new FfiRequest
                    {
                        CaptureAudioFrame = new CaptureAudioFrameRequest
                        {
                            SourceHandle = _audioSource,
                            RequestAsyncId = id,
                            Buffer = new AudioFrameBufferInfo { DataPtr = pointer, SampleRate = SampleRate, NumChannels = 1, SamplesPerChannel = FrameSamples }
                        }
                    }, CancellationToken.None).ConfigureAwait(false);
                    if (response.CaptureAudioFrame.HasError)
                        throw new InvalidOperationException("LiveKit could not send microphone audio.");
                }
                finally { pin.Free(); }
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"[LiveKit] Microphone stream failed: {exception.GetType().Name}");
            NotifyDisconnected();
        }
    }
    unsafe void Process(short[] samples, bool reverse)
    {
        fixed (short* pointer = samples)
        {
            var data = (ulong)pointer;
            // For example, 160 samples give 320 bytes.
            var bytes = (uint)samples.Length * sizeof(short);
            var error = reverse
                ? Ffi.Request(new FfiRequest { ApmProcessReverseStream = new ApmProcessReverseStreamRequest { ApmHandle = _apm, DataPtr = data, Size = bytes, SampleRate = SampleRate, NumChannels = 1 } }).ApmProcessReverseStream.Error
                : Ffi.Request(new FfiRequest { ApmProcessStream = new ApmProcessStreamRequest { ApmHandle = _apm, DataPtr = data, Size = bytes, SampleRate = SampleRate, NumChannels = 1 } }).ApmProcessStream.Error;
            if (error.Length != 0) throw new InvalidOperationException("LiveKit audio processing failed.");
        }
    }
    void OnRoom(RoomEvent update)
    {
        var disconnected = false;
        var retained = false;
        try
        {
            lock (_gate)
            {
                // Events for a room already released, or arriving after dispose, are ignored but
                // still dropped in the finally block.
                if (_disposed || update.RoomHandle != _room) return;
                if (update.TrackSubscribed is { } subscribed && subscribed.Track.Info.Kind == TrackKind.KindAudio)
                {
                    var sid = subscribed.Track.Info.Sid;
                    var track = subscribed.Track.Handle.Id;
                    // A repeated subscription for the same sid releases the old stream and track
                    // before replacing them.
                    RemoveStream(sid);
                    var stream = Ffi.Request(new FfiRequest { NewAudioStream = new NewAudioStreamRequest { TrackHandle = track, Type = AudioStreamType.AudioStreamNative, SampleRate = SampleRate, NumChannels = 1, FrameSizeMs = 10 } }).NewAudioStream.Stream.Handle.Id;
                    _streams[sid] = (stream, track, subscribed.ParticipantIdentity);
                    // The update must not be dropped in the finally block, because its track
                    // handle is now owned by `_streams` and is released by RemoveStream.
                    retained = true;
                    _ffi!.Streams[stream] = OnAudio;
                    _hadRemoteAudio = true;
                }
                if (update.TrackUnsubscribed is { } unsubscribed) RemoveStream(unsubscribed.TrackSid);
                if (update.ParticipantDisconnected is { } left)
                {
                    foreach (var sid in _streams.Where(item => item.Value.Participant == left.ParticipantIdentity).Select(item => item.Key).ToArray())
                        RemoveStream(sid);
                    // Example: the only remote speaker leaves, so their stream is removed, the
                    // count reaches 0 with `_hadRemoteAudio` set, and the call is reported as
                    // ended.
                    disconnected = _hadRemoteAudio && _streams.Count == 0;
                }
                disconnected |= update.Disconnected is not null || update.Eos is not null;
            }
        }
        finally { if (!retained) Ffi.DropOwned(update); }
        // Raised outside the lock, so handlers that call SetMuted or Dispose do not re-enter
        // `_gate` from this thread while holding it.
        if (disconnected) NotifyDisconnected();
    }
    unsafe void OnAudio(AudioStreamEvent update)
    {
        var frame = update.FrameReceived?.Frame;
        if (frame is null) return;
        try
        {
            lock (_gate)
            {
                if (_disposed || frame.Info.SamplesPerChannel != FrameSamples || frame.Info.NumChannels != 1 || frame.Info.SampleRate != SampleRate) return;
                // Copies the native buffer so the samples outlive the frame dropped in the finally
                // block. A separate clone goes to the reverse path, so the samples handed to Play
                // stay as received.
                var samples = new ReadOnlySpan<short>((void*)frame.Info.DataPtr, FrameSamples).ToArray();
                Process((short[])samples.Clone(), true);
                _pcm.Play(samples);
            }
        }
        finally { Ffi.Drop(frame.Handle.Id); }
    }
    /// <summary>
    /// Removes the entry, unregisters the stream callback and releases both handles. An unknown sid
    /// does nothing.
    /// </summary>
    void RemoveStream(string sid)
    {
        if (!_streams.Remove(sid, out var stream)) return;
        _ffi?.Streams.TryRemove(stream.Stream, out _);
        Ffi.Drop(stream.Stream);
        Ffi.Drop(stream.Track);
    }
    void NotifyDisconnected() => Disconnected?.Invoke();
    public void Dispose()
    {
        lock (_gate)
        {
            // Only the first call proceeds; later calls return here.
            if (_disposed) return;
            _disposed = true;
        }
        _stop.Cancel();
        _capture.Writer.TryComplete();
        // Not awaited. Release first waits on the lifecycle semaphore, so an in-flight prepare or
        // connect finishes before teardown.
        _ = Release();
    }
    async Task Release()
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            // The loop ends once `_stop` is cancelled or the queue completes, so no frame send is
            // in progress during teardown.
            if (_microphoneLoop is not null) await _microphoneLoop.ConfigureAwait(false);
            await ReleaseRoom().ConfigureAwait(false);
            Ffi.Drop(_apm);
            _pcm.Dispose();
            _stop.Dispose();
        }
        finally { _lifecycle.Release(); }
    }
    async Task ReleaseRoom()
    {
        // A local copy is needed because `_room` is zeroed under the lock, while the disconnect
        // request and the final drop still need the handle.
        var room = _room;
        if (room != 0 && _ffi is { } ffi)
        {
            lock (_gate)
            {
                _room = 0;
                ffi.Rooms.TryRemove(room, out _);
                foreach (var sid in _streams.Keys.ToArray()) RemoveStream(sid);
                Ffi.Drop(_mic);
                _mic = 0;
            }
            // The disconnect is capped at three seconds, and failures are only logged, so the
            // remaining handles are always released.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try { await ffi.RequestAsync(id => new FfiRequest { Disconnect = new DisconnectRequest { RoomHandle = room, RequestAsyncId = id } }, timeout.Token).ConfigureAwait(false); } catch (Exception e) { Console.Error.WriteLine($"[LiveKit] Room cleanup: {e.GetType().Name}"); }
        }
        // Each handle is zeroed after release, so a second ReleaseRoom, from a failed connect
        // followed by Dispose, does not release it again.
        Ffi.Drop(_publication); _publication = 0;
        Ffi.Drop(_audioSource); _audioSource = 0;
        Ffi.Drop(_participant); _participant = 0;
        Ffi.Drop(room);
    }
}
