using System.Collections.Concurrent;
using System.Text;

namespace BrideDex.Tests;

/// <summary>An audio device that the test speaks into and whose playback it records.</summary>
internal sealed class RecordingPcm : IVoicePcm
{
    private Action<short[]>? _capture;
    public readonly ConcurrentQueue<short> Heard = new();
    public void Open(Action<short[]> capture) => _capture = capture;
    public void Say(short level) => _capture?.Invoke(Enumerable.Repeat(level, LiveKitCallMedia.FrameSamples).ToArray());
    /// <summary>
    /// Only distinct samples are kept, so a constant frame adds one entry per play.
    /// </summary>
    public void Play(short[] frame) { foreach (var sample in frame.Distinct()) Heard.Enqueue(sample); }
    public void Dispose() { }
}

public sealed class LiveKitCallMediaTests
{
    /// <summary>
    /// Encodes base64url without padding, as JWT parts use.
    /// </summary>
    private static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// The token's header is an empty object, its signature part is the literal text sig, and its
    /// claims hold only sub and video.room.
    /// </summary>
    private static MediaGrant Grant(string identity, string room) => new("ws://127.0.0.1:7880",
        Part("{}") + "." + Part(System.Text.Json.JsonSerializer.Serialize(new { sub = identity, video = new { room } })) + ".sig", room, identity);

    internal static async Task Until(Func<bool> done, Action? step = null)
    {
        // Polls up to 500 times, 10 ms apart (about five seconds), calling step before each pause.
        // The final assert fails if done is still false.
        for (var i = 0; i < 500 && !done(); i++) { step?.Invoke(); await Task.Delay(10); }
        Assert.True(done());
    }

    [Fact]
    public async Task TwoParticipantsHearEachOtherUntilMutedOrGone()
    {
        var room = "CA" + Guid.NewGuid().ToString("N");
        RecordingPcm alice = new(), bob = new();
        LiveKitCallMedia aliceMedia = new(alice), bobMedia = new(bob);
        var left = new TaskCompletionSource();
        aliceMedia.Disconnected += () => left.TrySetResult();
        foreach (var (media, identity) in new[] { (aliceMedia, "u:alice"), (bobMedia, "u:bob") })
        {
            await media.PrepareAsync(CancellationToken.None);
            await media.ConnectAsync(Grant(identity, room), CancellationToken.None);
        }
        await Until(() => alice.Heard.Contains((short)2) && bob.Heard.Contains((short)1), () => { alice.Say(1); bob.Say(2); });

        bobMedia.SetMuted(true);
        await Task.Delay(200);
        alice.Heard.Clear();
        for (var i = 0; i < 20; i++) { bob.Say(2); await Task.Delay(10); }
        Assert.DoesNotContain((short)2, alice.Heard);

        bobMedia.Dispose();
        await left.Task.WaitAsync(TimeSpan.FromSeconds(5));
        aliceMedia.Dispose();
    }
}
