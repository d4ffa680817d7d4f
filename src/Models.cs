namespace BrideDex;

/// <summary>An inbound-call invitation from the backend.</summary>
/// <param name="Id">Invite identifier.</param>
/// <param name="ParentId">Parent invite.</param>
/// <param name="Uuid">Call UUID.</param>
/// <param name="From">Caller name.</param>
/// <param name="To">Callee name.</param>
/// <param name="Parameters">Additional invite parameters.</param>
/// <param name="Ticket">Invite ticket.</param>
/// <param name="Signal">Invite signal.</param>
/// <param name="Exp">Invite expiry.</param>
public sealed record Invite(
    string Id,
    string ParentId,
    string Uuid,
    string From,
    string To,
    IReadOnlyDictionary<string, string> Parameters,
    string Ticket,
    string Signal,
    long Exp);

/// <summary>Connection details for joining the call's media room.</summary>
public sealed record MediaGrant(string Url, string Token, string Room, string Identity);

/// <summary>
/// The outcome of a call.
/// </summary>
public sealed record CallEnd(
    string Reason,
    int? Code = null,
    int? Sip = null,
    int? Q850 = null,
    string? Refusal = null);

/// <summary>The device that registers for calls; the server's "registered" echoes its Id.</summary>
/// <param name="Id">A lowercase hyphenated GUID, the same on every start of this device.</param>
/// <param name="AppVersion">The app's version, or empty.</param>
/// <param name="OsVersion">The operating system's version, or empty.</param>
public sealed record DeviceInfo(string Id, string AppVersion = "", string OsVersion = "")
{
    /// <summary>The SDK's own version, not the app's.</summary>
    public string SdkVersion { get; internal init; } = typeof(DeviceInfo).Assembly.GetName().Version?.ToString(3) ?? "";
}

/// <summary>What the app's backend grants a device to register with.</summary>
/// <param name="Signal">The call server's ws or wss URL.</param>
/// <param name="Ticket">The registration ticket.</param>
/// <param name="RefreshAt">When to fetch the next grant, in Unix seconds.</param>
/// <param name="ExpiresAt">When the ticket expires, in Unix seconds.</param>
public sealed record PresenceGrant(string Signal, string Ticket, long RefreshAt, long ExpiresAt);

/// <summary>Whether the device can receive invites.</summary>
public enum PresenceState { Unregistered, Registering, Registered }
