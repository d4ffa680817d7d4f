/*
 * Runs the call server from stubs in-process on a free loopback port for each test and drives real
 * VoiceClients against it. Each Phone records its events as strings and its audio through a
 * RecordingPcm. Registered waits for the Registered state. Connected registers two identities,
 * dials one from the other, answers, and waits for both sides to connect. Every wait polls through
 * LiveKitCallMediaTests.Until, for about five seconds at most.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using BrideDex.Stubs;
using Microsoft.AspNetCore.Builder;

namespace BrideDex.Tests;

/// <summary>Each job end to end, through VoiceClient and Call against both stand-ins.</summary>
public sealed class JobTests : IAsyncLifetime
{
    private static readonly HttpClient Http = new();
    private WebApplication _server = null!;
    private string _url = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port, and the bound address is read back from Urls after
        // start.
        _server = CallServer.Create(["--urls", "http://127.0.0.1:0"]);
        await _server.StartAsync();
        _url = _server.Urls.First();
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    private sealed class Phone
    {
        public readonly RecordingPcm Pcm = new();
        public readonly ConcurrentQueue<string> Events = new();
        public VoiceClient Client = null!;
        public Call? Call;

        public void Watch(Call call)
        {
            Call = call;
            call.Ringing += () => Events.Enqueue("ringing");
            call.Connected += () => Events.Enqueue("connected");
            call.Ended += end => Events.Enqueue("ended " + end.Reason);
        }

        /// <summary>
        /// Events keeps every event so far, so Saw passes once the event has ever occurred.
        /// </summary>
        public Task Saw(string what) => LiveKitCallMediaTests.Until(() => Events.Contains(what));
    }

    private async Task<Phone> Registered(string identity)
    {
        var phone = new Phone();
        var device = Guid.NewGuid().ToString();
        phone.Client = new VoiceClient(new DeviceInfo(device),
            async cancel => (await Http.GetFromJsonAsync<PresenceGrant>($"{_url}/grant?identity={identity}&device={device}", cancel))!,
            () => new LiveKitCallMedia(phone.Pcm));
        phone.Client.StateChanged += state => phone.Events.Enqueue(state.ToString());
        phone.Client.Incoming += call => { phone.Events.Enqueue("incoming"); phone.Watch(call); };
        phone.Client.Register();
        await phone.Saw("Registered");
        return phone;
    }

    private async Task<(Phone Caller, Phone Callee)> Connected()
    {
        var callee = await Registered("5551001");
        var caller = await Registered("5552002");
        // The server rings only devices whose identity equals the dialled number. Reaching the
        // callee therefore shows that the client strips the brackets, space and dash from "(555)
        // 100-1".
        caller.Watch(await caller.Client.ConnectAsync("(555) 100-1", CancellationToken.None));
        await callee.Saw("incoming");
        await caller.Saw("ringing");
        callee.Call!.Answer();
        await caller.Saw("connected");
        await callee.Saw("connected");
        return (caller, callee);
    }

    /// <summary>
    /// Each side speaks its own level on every poll until each has heard the other's, which shows
    /// that audio flows both ways.
    /// </summary>
    private static Task HearEachOther(Phone caller, Phone callee) => LiveKitCallMediaTests.Until(
        () => callee.Pcm.Heard.Contains((short)2) && caller.Pcm.Heard.Contains((short)1),
        () => { callee.Pcm.Say(1); caller.Pcm.Say(2); });

    [Fact]
    public async Task RegistersAndUnregisters()
    {
        var phone = await Registered("5551001");
        phone.Client.Unregister();
        await LiveKitCallMediaTests.Until(() => phone.Client.State == PresenceState.Unregistered);
    }

    [Fact]
    public async Task DialledNumberRingsAndAnsweredCallCarriesAudioBothWays()
    {
        var (caller, callee) = await Connected();
        Assert.Equal("5552002", callee.Call!.Invite!.From);
        await HearEachOther(caller, callee);
    }

    [Fact]
    public async Task CallerDigitsAreAcceptedAndMuteSilencesIt()
    {
        var (caller, callee) = await Connected();
        await HearEachOther(caller, callee);
        Assert.True(caller.Call!.SendDigits("12#"));
        caller.Call.SetMuted(true);
        // The pause lets frames sent before muting drain away before the heard queue is cleared.
        await Task.Delay(200);
        callee.Pcm.Heard.Clear();
        for (var i = 0; i < 20; i++) { caller.Pcm.Say(2); await Task.Delay(10); }
        Assert.DoesNotContain((short)2, callee.Pcm.Heard);
    }

    [Fact]
    public async Task HangupEndsBothSides()
    {
        var (caller, callee) = await Connected();
        caller.Call!.Hangup();
        await caller.Saw("ended hangup");
        await callee.Saw("ended remote_hangup");
    }

    [Fact]
    public async Task RejectEndsTheCallerDeclined()
    {
        var callee = await Registered("5551001");
        var caller = await Registered("5552002");
        caller.Watch(await caller.Client.ConnectAsync("5551001", CancellationToken.None));
        await callee.Saw("incoming");
        callee.Call!.Reject();
        // The server ends the rejecting callee with rejected. Since no callee is still ringing, it
        // ends the caller with declined.
        await callee.Saw("ended rejected");
        await caller.Saw("ended declined");
    }

    [Fact]
    public async Task UnknownNumberIsUnavailableAndEmergencyNumberIsRefused()
    {
        var caller = await Registered("5552002");
        caller.Watch(await caller.Client.ConnectAsync("5559999", CancellationToken.None));
        // No device is registered as 5559999, so the server ends the caller's leg as unavailable.
        await caller.Saw("ended unavailable");
        // The test server never sends code 31400, so this refusal is raised by the client itself.
        var refused = await Assert.ThrowsAsync<VoiceException>(() => caller.Client.ConnectAsync("911", CancellationToken.None));
        Assert.Equal(31400, refused.Code);
    }

    [Fact]
    public async Task CallResumesAfterTheSocketDrops()
    {
        var (caller, callee) = await Connected();
        // /drop closes every open socket with code 1011, while registrations and calls stay on the
        // server.
        await Http.GetStringAsync($"{_url}/drop");
        // The presence socket dropped as well, so the blip has reached the caller.
        await caller.Saw("Unregistered");
        callee.Pcm.Heard.Clear();
        caller.Pcm.Heard.Clear();
        await HearEachOther(caller, callee);
        // Media never stopped; digits go through once the caller's signalling has resumed.
        await LiveKitCallMediaTests.Until(() => caller.Call!.SendDigits("1"));
        callee.Call!.Hangup();
        await caller.Saw("ended remote_hangup");
    }
}
