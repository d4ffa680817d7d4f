/*
 * Wraps the LiveKit native FFI library as one lazily created, process-wide instance. Request sends
 * an encoded protobuf synchronously, parses the reply and drops the native handle. The native
 * callback parses each event into an unbounded channel. A single Dispatch task routes each event:
 * async replies complete waiters registered by RequestAsync, room and audio-stream events go to
 * handlers in Rooms and Streams keyed by handle, and the rest are cleaned up.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using LiveKit.Proto;

namespace BrideDex;

sealed class Ffi
{
    private const string Library = "liblivekit_ffi.so";
    private static readonly Lazy<Ffi> Instance = new(() => new Ffi());
    private readonly ConcurrentDictionary<ulong, TaskCompletionSource<FfiEvent>> _pending = new();
    /// <summary>
    /// Holding the delegate in a field keeps it from being garbage-collected while native code
    /// holds its function pointer.
    /// </summary>
    private readonly Callback _callback;
    /// <summary>
    /// Async request ids come from Interlocked.Increment, so the first id is 1.
    /// </summary>
    private long _next;

    internal readonly ConcurrentDictionary<ulong, Action<RoomEvent>> Rooms = new();
    internal readonly ConcurrentDictionary<ulong, Action<AudioStreamEvent>> Streams = new();
    private readonly System.Threading.Channels.Channel<FfiEvent> _events =
        System.Threading.Channels.Channel.CreateUnbounded<FfiEvent>(
            new() { SingleReader = true });

    private Ffi()
    {
        _callback = Receive;
        livekit_ffi_initialize(_callback, false, "dotnet", "0.1.0");
        _ = Task.Run(Dispatch);
    }

    internal static Ffi Shared => Instance.Value;

    internal static void Drop(ulong handle)
    {
        // A zero handle means no handle and is skipped.
        if (handle != 0) livekit_ffi_drop_handle(handle);
    }

    internal static FfiResponse Request(FfiRequest request)
    {
        byte[] encoded = request.ToByteArray();
        unsafe
        {
            fixed (byte* bytes = encoded)
            {
                ulong handle = livekit_ffi_request(
                    bytes, (nuint)encoded.Length, out nint response, out nuint responseSize);
                // A zero handle from the native call means the request failed; the message names
                // the request case.
                if (handle == 0) throw new InvalidOperationException($"LiveKit rejected {request.MessageCase}.");
                try
                {
                    // The parse sits inside try so the handle is dropped even if parsing or the
                    // checked size cast throws.
                    return FfiResponse.Parser.ParseFrom(
                        new ReadOnlySpan<byte>((void*)response, checked((int)responseSize)));
                }
                finally { Drop(handle); }
            }
        }
    }

    /// <summary>
    /// The completion is registered under a fresh id before the request is sent, so a quick reply
    /// cannot miss it. makeRequest receives that id to use as the async id. Continuations run
    /// asynchronously so callers do not run on the Dispatch loop.
    /// </summary>
    internal async Task<FfiEvent> RequestAsync(Func<ulong, FfiRequest> makeRequest, CancellationToken stop)
    {
        stop.ThrowIfCancellationRequested();
        ulong id = (ulong)Interlocked.Increment(ref _next);
        var completion = new TaskCompletionSource<FfiEvent>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = completion;
        try
        {
            Request(makeRequest(id));
            // WaitAsync cannot cancel or free the native proto by itself. If a
            // timeout wins, clean whatever result arrives after this caller has
            // stopped waiting for it.
            return await completion.Task.WaitAsync(stop).ConfigureAwait(false);
        }
        catch
        {
            // Dispatch may have already removed the completion while signalling it.
            if (!_pending.TryRemove(id, out _)) _ = CleanLateResult(completion.Task);
            // If removal succeeds, no completion remains for this id, so a later reply falls
            // through to Cleanup in Dispatch.
            throw;
        }
    }

    private static async Task CleanLateResult(Task<FfiEvent> task)
        => Cleanup(await task.ConfigureAwait(false));

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Callback(nint bytes, nuint size);

    private unsafe void Receive(nint bytes, nuint size)
    {
        try
        {
            // Sizes above int.MaxValue fail the checked cast and are logged like a decode failure.
            var parsed = FfiEvent.Parser.ParseFrom(
                new ReadOnlySpan<byte>((void*)bytes, checked((int)size)));
            _events.Writer.TryWrite(parsed);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("[LiveKit] Could not decode an event: " + exception.GetType().Name);
        }
    }

    private async Task Dispatch()
    {
        await foreach (FfiEvent update in _events.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try
            {
                // Only these four reply kinds are matched to waiting requests; other events fall
                // through to handlers or Cleanup.
                ulong? correlation = update.Connect?.AsyncId ?? update.Disconnect?.AsyncId ??
                    update.PublishTrack?.AsyncId ?? update.CaptureAudioFrame?.AsyncId;
                if (correlation is { } id && _pending.TryRemove(id, out var completion))
                {
                    completion.SetResult(update);
                    continue;
                }
                if (update.RoomEvent is { } room && Rooms.TryGetValue(room.RoomHandle, out var roomHandler))
                {
                    roomHandler(room);
                    continue;
                }
                if (update.AudioStreamEvent is { } stream && Streams.TryGetValue(stream.StreamHandle, out var streamHandler))
                {
                    streamHandler(stream);
                    continue;
                }
                Cleanup(update); // Late responses and unknown callbacks own data but have no consumer.
            }
            catch (Exception exception)
            {
                // A failing handler is logged so the loop keeps dispatching later events.
                Console.Error.WriteLine("[LiveKit] Event handling failed: " + exception.GetType().Name);
            }
        }
    }

    private static void Cleanup(FfiEvent update)
    {
        // A rejected disconnect request is ignored, and the handles are still dropped.
        if (update.Connect?.Result?.Room.Handle.Id is { } connected)
        {
            // Disconnect a late Room before releasing its handle to avoid a native leak.
            try { Request(new FfiRequest { Disconnect = new() { RoomHandle = connected } }); }
            catch (InvalidOperationException) { }
        }
        DropOwned(update);
    }

    /// <summary>
    /// Drops every owned handle found in a message, recursing through message fields and repeated
    /// message fields and skipping maps. Once an owned handle is dropped, its own fields are not
    /// visited.
    /// </summary>
    internal static void DropOwned(IMessage message)
    {
        if (message is FfiOwnedHandle owned) { Drop(owned.Id); return; }
        foreach (FieldDescriptor field in message.Descriptor.Fields.InDeclarationOrder())
        {
            if (field.FieldType != FieldType.Message || field.IsMap) continue;
            object? value = field.Accessor.GetValue(message);
            switch (value)
            {
                case IMessage child: DropOwned(child); break;
                case IEnumerable<IMessage> children:
                    foreach (IMessage child in children) DropOwned(child);
                    break;
            }
        }
    }

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void livekit_ffi_initialize(Callback callback, [MarshalAs(UnmanagedType.I1)] bool captureLogs,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string sdk, [MarshalAs(UnmanagedType.LPUTF8Str)] string version);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static unsafe extern ulong livekit_ffi_request(
        byte* bytes, nuint length, out nint response, out nuint responseSize);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool livekit_ffi_drop_handle(ulong id);
}
