/*
 * Runs one client WebSocket for the signalling protocol. Send and Close only queue into a channel
 * that the single Write loop drains, so frames go out one at a time. Run connects, reports the
 * opening, then runs Read and Write until one ends, and its finally block always passes a closing
 * code to closed, whether the connection closed, failed or never opened.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;

namespace BrideDex;

/// <summary>One signalling WebSocket; callbacks run on the socket's own thread.</summary>
internal interface ISignalSocket {
    void Start(Action opened, Action<string> received, Action<int> closed);
    void Send(string text);
    void Close(int code);
}

internal sealed class SignalSocket(string url) : ISignalSocket {
    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);
    /// <summary>
    /// Holds text messages, plus a close marker with null text carrying the close code; Write is
    /// the only reader.
    /// </summary>
    private readonly Channel<(string? Text, int Code)> _output = Channel.CreateUnbounded<(string?, int)>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Set once, by Close or when Run ends; after that Send drops its messages.
    /// </summary>
    private int _closing;
    public void Start(Action opened, Action<string> received, Action<int> closed) => _ = Run(opened, received, closed);
    public void Send(string text) { if (Volatile.Read(ref _closing) == 0) _output.Writer.TryWrite((text, 0)); }
    public void Close(int code) {
        if (Interlocked.Exchange(ref _closing, 1) != 0) return;
        _output.Writer.TryWrite((null, code));
        // Run disposes _stop once the connection ends, so a Close arriving after that must not
        // throw.
        try { _stop.CancelAfter(TimeSpan.FromSeconds(1)); } catch (ObjectDisposedException) { }
    }

    private async Task Run(Action opened, Action<string> received, Action<int> closed) {
        using var socket = new ClientWebSocket();
        // Reported when no close status is read from the server, including failed connects.
        var code = 1006;
        try {
            await socket.ConnectAsync(new Uri(url), _stop.Token).ConfigureAwait(false);
            if (Volatile.Read(ref _closing) == 0) opened();
            var reader = Read(socket, received);
            var writer = Write(socket);
            if (await Task.WhenAny(reader, writer).ConfigureAwait(false) == reader) code = await reader.ConfigureAwait(false);
            // The writer ends first only on Close: the reader waits out the server's close reply,
            // within Close's 1 s grace.
            else { await writer.ConfigureAwait(false); code = await reader.ConfigureAwait(false); }
            // Ends whichever loop is still running so WhenAll can complete.
            _stop.Cancel();
            await Task.WhenAll(reader, writer).ConfigureAwait(false);
        } catch (Exception exception) when (exception is WebSocketException or HttpRequestException
            or OperationCanceledException or IOException) { }
        finally {
            // Marks the socket closed and completes the channel so later Send and Close calls do
            // nothing, then reports the code.
            Interlocked.Exchange(ref _closing, 1);
            _output.Writer.TryComplete();
            _stop.Cancel();
            closed(code);
            _stop.Dispose();
        }
    }

    private async Task<int> Read(ClientWebSocket socket, Action<string> received) {
        // One byte over the limit lets an over-long message show as used > Wire.MaxFrame.
        var buffer = new byte[Wire.MaxFrame + 1]; var used = 0; var discard = false;
        while (!_stop.IsCancellationRequested) {
            var result = await socket.ReceiveAsync(buffer.AsMemory(used), _stop.Token).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return (int?)socket.CloseStatus ?? 1006;
            // Oversized or non-text messages are flagged; while flagged, each fragment restarts
            // the buffer, so the rest is only read through to the end of the message.
            used += result.Count; discard |= used > Wire.MaxFrame || result.MessageType != WebSocketMessageType.Text;
            if (result.EndOfMessage) {
                if (!discard) {
                    // Invalid UTF-8 is dropped without reaching the receiver.
                    try { received(StrictUtf8.GetString(buffer, 0, used)); } catch (DecoderFallbackException) { }
                }
                discard = false; used = 0;
            } else if (discard) used = 0;
        }
        return 1006;
    }

    private async Task Write(ClientWebSocket socket) {
        await foreach (var (text, code) in _output.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false)) {
            // The close marker sends a close frame and ends the writer, leaving Read to take the
            // server's reply.
            if (text is null) { await socket.CloseOutputAsync((WebSocketCloseStatus)code, null, _stop.Token).ConfigureAwait(false); return; }
            await socket.SendAsync(Encoding.UTF8.GetBytes(text).AsMemory(), WebSocketMessageType.Text,
                endOfMessage: true, _stop.Token).ConfigureAwait(false);
        }
    }
}
