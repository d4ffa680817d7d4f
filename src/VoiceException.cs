namespace BrideDex;

/// <summary>
/// Thrown by the SDK on failure, carrying the canonical <see cref="Code"/>.
/// </summary>
public sealed class VoiceException : Exception
{
    /// <summary>The canonical error code.</summary>
    public int Code { get; }

    /// <summary>The server's code, when the failure carries one.</summary>
    public int? ServerCode { get; }

    public VoiceException(int code, string? message)
        : base(message is null ? $"{Name(code)} ({code})" : $"{Name(code)} ({code}): {message}") => Code = code;

    /// <summary>
    /// Maps a canonical error code to its readable name. Any code not listed, including zero or
    /// negative values, falls through to "UnknownError", so an unrecognised code never throws.
    /// </summary>
    private static string Name(int code) => code switch
    {
        20101 => "AccessTokenInvalid", 20104 => "AccessTokenExpired", 20151 => "AuthenticationFailed",
        31005 => "ConnectionError", 31008 => "CallCancelled", 31009 => "TransportError",
        31100 => "NotSupported", 31201 => "AuthorizationError", 31301 => "RegistrationError",
        31400 => "BadRequest", 31401 => "PermissionDeniedError", 31402 => "AcquisitionFailedError",
        31404 => "NotFound", 31480 => "TemporarilyUnavailable", 53000 => "SignalingConnectionError",
        53001 => "ConnectionDisconnected", 53405 => "MediaFailed", _ => "UnknownError",
    };
}
