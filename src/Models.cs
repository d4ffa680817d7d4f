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
