// An app's part: one VoiceClient per identity, each with a tone of its own pitch as its microphone.
// dotnet run --project example -- <call server http URL> <identity>...
// Then one command a line: "<identity> dial <number>", "<identity> answer" (or reject, hangup,
// "digits <d>", mute, unmute, unregister, register), and "quit".
using System.Net.Http.Json;
using BrideDex;

// Registers one VoiceClient per identity named after the server URL. Each client fetches its
// presence grant from the server's /grant endpoint and sends a sine tone as its microphone.
// Console commands then go to the named identity's client or to that identity's latest call.
// Client and call events only print lines. The calls map is written by Incoming handlers as well
// as by the command loop, so every access takes its lock.
var http = new HttpClient();
// Trailing slashes are trimmed so that the grant URL built below has exactly one slash before
// grant.
var server = args[0].TrimEnd('/');
var clients = new Dictionary<string, VoiceClient>();
var calls = new Dictionary<string, Call>();

void Watch(string identity, Call call)
{
    // A newer call replaces the identity's earlier one, so commands always act on the latest call.
    lock (calls) calls[identity] = call;
    call.Ringing += () => Console.WriteLine($"{identity}: ringing");
    call.Connected += () => Console.WriteLine($"{identity}: connected");
    call.SignallingLost += () => Console.WriteLine($"{identity}: signalling lost");
    call.Ended += end => Console.WriteLine($"{identity}: ended {end.Reason} {end.Code}");
}

for (var index = 1; index < args.Length; index++)
{
    var identity = args[index];
    var device = Guid.NewGuid().ToString();
    // The first identity gets 220 Hz, the second 440 Hz, and so on.
    var pitch = 220.0 * index;
    // The grant function receives the client's cancellation token, and the null-forgiving operator
    // assumes the JSON body is never null.
    var client = new VoiceClient(new DeviceInfo(device),
        async cancel => (await http.GetFromJsonAsync<PresenceGrant>($"{server}/grant?identity={identity}&device={device}", cancel))!,
        () => new LiveKitCallMedia(new TonePcm(identity, pitch)));
    client.StateChanged += state => Console.WriteLine($"{identity}: {state}");
    client.Error += error => Console.WriteLine($"{identity}: error {error.Code} {error.Message}");
    client.Incoming += call => { Console.WriteLine($"{identity}: incoming call from {call.Invite!.From}"); Watch(identity, call); };
    clients[identity] = client;
    client.Register();
}

while (Console.ReadLine() is { } line)
{
    // The line splits into at most three parts: identity, command, and the rest of the line as one
    // argument. Repeated spaces are dropped.
    var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (words is ["quit"]) break;
    // Every command except quit needs an identity that was registered at start-up.
    if (words.Length < 2 || !clients.TryGetValue(words[0], out var client)) { Console.WriteLine("unknown command"); continue; }
    Call? call;
    lock (calls) call = calls.GetValueOrDefault(words[0]);
    var argument = words.ElementAtOrDefault(2) ?? "";
    try
    {
        switch (words[1])
        {
            // The new outgoing call is watched and stored, so that later answer or hangup commands
            // reach it.
            case "dial": Watch(words[0], await client.ConnectAsync(argument, CancellationToken.None)); break;
            // When this identity has no call, the null-conditional calls do nothing.
            case "answer": call?.Answer(); break;
            case "reject": call?.Reject(); break;
            case "hangup": call?.Hangup(); break;
            // Prints the result of SendDigits, or nothing after the label when there is no call.
            case "digits": Console.WriteLine($"{words[0]}: digits {call?.SendDigits(argument)}"); break;
            case "mute": call?.SetMuted(true); break;
            case "unmute": call?.SetMuted(false); break;
            case "unregister": client.Unregister(); break;
            case "register": client.Register(); break;
            default: Console.WriteLine("unknown command"); break;
        }
    }
    catch (VoiceException error) { Console.WriteLine($"{words[0]}: error {error.Code} {error.Message}"); }
}

/// <summary>Sends a tone every 10 ms and prints, about once a second, what it heard.</summary>
sealed class TonePcm(string identity, double pitch) : IVoicePcm
{
    private Timer? _timer;
    private long _sent;
    private int _frames, _peak;

    public void Open(Action<short[]> capture) => _timer = new Timer(_ =>
    {
        var frame = new short[LiveKitCallMedia.FrameSamples];
        // _sent counts samples across all frames, so the sine's phase carries on unbroken from one
        // 10 ms frame to the next.
        for (var i = 0; i < frame.Length; i++, _sent++)
            frame[i] = (short)(8000 * Math.Sin(2 * Math.PI * pitch * _sent / LiveKitCallMedia.SampleRate));
        capture(frame);
    }, null, 0, 10);

    public void Play(short[] frame)
    {
        // Samples are widened to int before Math.Abs, which throws for short.MinValue.
        _peak = Math.Max(_peak, frame.Max(sample => Math.Abs((int)sample)));
        // Prints on every hundredth frame played, then starts the peak afresh.
        if (++_frames % 100 != 0) return;
        Console.WriteLine($"{identity}: heard {_frames} frames, peak {_peak}");
        _peak = 0;
    }

    public void Dispose() => _timer?.Dispose();
}
