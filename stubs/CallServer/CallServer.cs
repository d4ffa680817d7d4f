// Stand-in for the call server, and for the app's backend that mints presence grants, neither of
// which can be had here. It speaks the frames of src/Wire.cs (see ../shared/call-server.md):
// registers devices, rings them, runs the call legs and hands out LiveKit-style media tokens. It
// keeps everything in memory and routes no audio; the LiveKit stand-in carries that.
using System.Buffers.Text;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace BrideDex.Stubs;

/// <summary>
/// Imitates the call server and the grant backend in memory. /grant mints an hour-long ticket,
/// /drop closes every socket with 1011, and /signal passes each WebSocket to Switchboard.Run. Run
/// reads whole frames into a Wire.MaxFrame buffer and hands each to Handle under one lock. Each
/// Peer queues its frames for a single writer task. Dial rings every device registered under the
/// dialled identity, and Answer, Hangup and a 30-second ring timer end legs through End, which
/// reports each leg only once.
/// </summary>
public static class CallServer
{
    /// <summary>Builds the server; --urls says where it listens, MediaUrl where join points.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var switchboard = new Switchboard(app.Configuration["MediaUrl"] ?? "ws://127.0.0.1:7880");
        app.UseWebSockets();
        app.MapGet("/grant", (string identity, string device, HttpRequest request) =>
            switchboard.Grant(identity, device, $"ws://{request.Host}/signal"));
        app.MapGet("/drop", () => { switchboard.Drop(); return "dropped"; });
        app.Map("/signal", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            await switchboard.Run(await context.WebSockets.AcceptWebSocketAsync(), $"ws://{context.Request.Host}/signal");
        });
        return app;
    }

    public static void Main(string[] args) => Create(args).Run();
}

/// <summary>One open socket; frames queue so that each goes out whole and in order.</summary>
sealed class Peer(WebSocket socket, string signal)
{
    private readonly Channel<(string? Text, int Code)> _output = Channel.CreateUnbounded<(string?, int)>();
    public readonly string Signal = signal;
    public string? Device;
    public Leg? Leg;

    public void Send(object frame) => _output.Writer.TryWrite((JsonSerializer.Serialize(frame), 0));
    public void Close(int code) => _output.Writer.TryWrite((null, code));
    public void Finish() => _output.Writer.TryComplete();

    public async Task Write()
    {
        await foreach (var (text, code) in _output.Reader.ReadAllAsync())
        {
            if (text is null) { await socket.CloseOutputAsync((WebSocketCloseStatus)code, null, default); return; }
            await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default);
        }
    }
}

sealed record Ticket(string Identity, string Device, long ExpiresAt);

sealed class CallState(string parent, string from, string to, string signal, long deadline)
{
    public readonly string Parent = parent, From = from, To = to, Signal = signal;
    public readonly long Deadline = deadline;
    public readonly List<Leg> Callees = [];
    public Leg Caller = null!;
    public Leg? Answered;
    public IEnumerable<Leg> Ringing => Callees.Where(leg => !leg.Done && leg != Answered);
}

sealed class Leg(CallState call, string sid, string identity, string state)
{
    public readonly CallState Call = call;
    public readonly string Sid = sid, Identity = identity, ResumeToken = Switchboard.Hex();
    public readonly string Ticket = Switchboard.Hex();
    public string State = state;
    public Peer? Peer;
    public bool Done;
}

sealed class Switchboard(string mediaUrl)
{
    private const int HeartbeatSec = 10;
    private static readonly TimeSpan RingTime = TimeSpan.FromSeconds(30);
    private readonly object _gate = new();
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    private readonly Dictionary<string, Ticket> _tickets = [];
    private readonly Dictionary<string, (string Identity, Peer Peer)> _devices = [];
    private readonly Dictionary<string, Leg> _legs = [];
    private readonly HashSet<Peer> _peers = [];

    public static string Hex() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public object Grant(string identity, string device, string signal)
    {
        var ticket = Hex();
        var expires = Now / 1000 + 3600;
        lock (_gate) _tickets[ticket] = new(identity, device, expires);
        return new { signal, ticket, refreshAt = expires - 300, expiresAt = expires };
    }

    /// <summary>Closes every socket as a network blip would; registrations and calls stay.</summary>
    public void Drop() { lock (_gate) foreach (var peer in _peers) peer.Close(1011); }

    public async Task Run(WebSocket socket, string signal)
    {
        var peer = new Peer(socket, signal);
        lock (_gate) _peers.Add(peer);
        var writer = peer.Write();
        var buffer = new byte[Wire.MaxFrame];
        try
        {
            while (true)
            {
                var used = 0;
                ValueWebSocketReceiveResult result;
                do result = await socket.ReceiveAsync(buffer.AsMemory(used), default);
                while (!result.EndOfMessage && (used += result.Count) < buffer.Length);
                if (result.MessageType == WebSocketMessageType.Close || !result.EndOfMessage) break;
                using var frame = JsonDocument.Parse(buffer.AsMemory(0, used + result.Count));
                lock (_gate) Handle(peer, frame.RootElement);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or JsonException or IOException) { }
        finally
        {
            lock (_gate) _peers.Remove(peer);
            peer.Finish();
            try { await writer; } catch (Exception exception) when (exception is WebSocketException or IOException or OperationCanceledException) { }
        }
    }

    private void Handle(Peer peer, JsonElement frame)
    {
        var leg = peer.Leg;
        switch (frame.Text("t"))
        {
            case "ping": peer.Send(new { t = "pong", n = frame.Number("n"), serverTime = Now }); break;
            case "register" when Check(peer, frame.Text("ticket")) is { } ticket:
                peer.Device = ticket.Device;
                _devices[ticket.Device] = (ticket.Identity, peer);
                peer.Send(new { t = "registered", deviceId = ticket.Device, expiresAt = ticket.ExpiresAt, heartbeatSec = HeartbeatSec, serverTime = Now });
                break;
            case "unregister" when peer.Device is { } device:
                _devices.Remove(device);
                peer.Send(new { t = "unregistered", reason = "client" });
                peer.Close(1000);
                break;
            case "dial" when Check(peer, frame.Text("ticket")) is { } ticket: Dial(peer, ticket.Identity, frame.Text("callSid")!, frame.Text("to")!); break;
            case "attach" when _legs.TryGetValue(frame.Text("callSid") ?? "", out var callee) && callee.Ticket == frame.Text("ticket"):
                Bind(peer, callee);
                break;
            case "resume" when _legs.Values.FirstOrDefault(item => item.ResumeToken == frame.Text("resumeToken")) is { } resumed:
                Bind(peer, resumed);
                if (resumed.Call.Answered is not null && resumed.State == "won") peer.Send(new { t = "connected", callSid = resumed.Sid });
                break;
            case "answer" when leg is { Done: false } && leg.Call.Answered is null && leg != leg.Call.Caller: Answer(leg); break;
            case "reject" when leg is { Done: false }: Hangup(leg, "rejected"); break;
            case "hangup" when leg is { Done: false }: Hangup(leg, "hangup"); break;
            case "dtmf" when leg is not null: Console.WriteLine($"dtmf {leg.Sid} {frame.Text("digits")}"); break;
            case "attach" or "resume": Refuse(peer, 20101, "This ticket is not known"); break;
        }
    }

    /// <summary>The ticket's grant, or null once the socket is refused.</summary>
    private Ticket? Check(Peer peer, string? ticket)
    {
        if (ticket is null || !_tickets.TryGetValue(ticket, out var found)) Refuse(peer, 20101, "This ticket is not known");
        else if (found.ExpiresAt <= Now / 1000) Refuse(peer, 20104, "This ticket has expired");
        else return found;
        return null;
    }

    private static void Refuse(Peer peer, int code, string message)
    {
        peer.Send(new { t = "error", code, message, fatal = true });
        peer.Close(1008);
    }

    private void Dial(Peer peer, string from, string sid, string to)
    {
        var call = new CallState("CA" + Hex(), from, to, peer.Signal, Now / 1000 + (long)RingTime.TotalSeconds);
        call.Caller = new Leg(call, sid, from, "won");
        _legs[sid] = call.Caller;
        Bind(peer, call.Caller);
        Join(call.Caller);
        foreach (var (_, device) in _devices.Where(item => item.Value.Identity == to))
        {
            var callee = new Leg(call, "SV" + Hex(), to, "ringing");
            call.Callees.Add(callee);
            _legs[callee.Sid] = callee;
            device.Peer.Send(new { t = "invite", ssv = new { v = 1, type = "call", id = callee.Sid, uuid = Wire.CallUuid(call.Parent),
                from, to = "client:" + to, @params = Params(call), ticket = callee.Ticket, signal = call.Signal, exp = call.Deadline } });
        }
        if (call.Callees.Count == 0) { End(call.Caller, "ended", "unavailable"); return; }
        peer.Send(new { t = "ringing", callSid = sid, early = false });
        _ = Task.Delay(RingTime).ContinueWith(_ =>
        {
            lock (_gate)
            {
                if (call.Answered is not null || call.Caller.Done) return;
                foreach (var callee in call.Ringing.ToList()) End(callee, "cancel", "deadline");
                End(call.Caller, "ended", "no_answer");
            }
        });
    }

    private static Dictionary<string, string> Params(CallState call) => new() { ["parentCallSid"] = call.Parent };

    /// <summary>Binds a leg to its socket and tells it where the call stands.</summary>
    private static void Bind(Peer peer, Leg leg)
    {
        leg.Peer = peer;
        peer.Leg = leg;
        var call = leg.Call;
        peer.Send(new { t = "ready", callSid = leg.Sid, parentCallSid = call.Parent, state = leg.State, from = call.From, to = call.To,
            @params = Params(call), ringDeadline = call.Deadline, resumeToken = leg.ResumeToken, heartbeatSec = HeartbeatSec, serverTime = Now });
    }

    private void Join(Leg leg)
    {
        var identity = "u:" + leg.Identity;
        leg.Peer?.Send(new { t = "join", callSid = leg.Sid, url = mediaUrl, token = Token(identity, leg.Call.Parent), room = leg.Call.Parent, identity });
    }

    /// <summary>A LiveKit-style access token: an HS256 JWT naming the participant and the room.</summary>
    private string Token(string identity, string room)
    {
        // These claims carry no iss naming an API key, unlike LiveKit tokens, and the signing key
        // is random per process.
        var header = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
        var claims = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new
            { sub = identity, exp = Now / 1000 + 3600, video = new { room, roomJoin = true } }));
        return $"{header}.{claims}.{Base64Url.EncodeToString(HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes(header + "." + claims)))}";
    }

    private void Answer(Leg leg)
    {
        var call = leg.Call;
        call.Answered = leg;
        leg.State = "won";
        Join(leg);
        leg.Peer?.Send(new { t = "connected", callSid = leg.Sid });
        call.Caller.Peer?.Send(new { t = "connected", callSid = call.Caller.Sid });
        foreach (var other in call.Ringing.ToList()) End(other, "cancel", "answered_elsewhere");
    }

    private void Hangup(Leg leg, string reason)
    {
        var call = leg.Call;
        if (call.Answered is { } answered)
        {
            End(leg, "ended", "hangup");
            End(leg == answered ? call.Caller : answered, "ended", "remote_hangup");
        }
        else if (leg == call.Caller)
        {
            End(leg, "ended", "hangup");
            foreach (var callee in call.Ringing.ToList()) End(callee, "cancel", "caller_hung_up");
        }
        else
        {
            End(leg, "ended", reason);
            if (!call.Ringing.Any()) End(call.Caller, "ended", "declined");
        }
    }

    private void End(Leg leg, string type, string reason)
    {
        if (leg.Done) return;
        leg.Done = true;
        _legs.Remove(leg.Sid);
        leg.Peer?.Send(new { t = type, callSid = leg.Sid, reason });
    }
}
