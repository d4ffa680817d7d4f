/*
 * Declares the enum types that messages in LiveKit.Proto use for audio track options, capture
 * results, connection and data channel status, data track errors, video degradation, disconnect
 * causes and DTLS state. The types share no state and contain no logic. Each is an int-backed
 * enum, so a value crosses the wire as its number, and Google.Protobuf maps that number to and
 * from a name through the attributes.
 */
namespace LiveKit.Proto {
  // Each enum here is a protobuf enum. The zero member is what an unset field reads as, and the
  // numbers are wire values, so members must never be renumbered or reused. OriginalName keeps the
  // schema name used by Google.Protobuf's JSON formatting and reflection.

  public enum AudioTrackFeature {
    /// <summary>
    /// The members are sequential numbers, not bit flags, so they cannot be combined with |. For
    /// example, TfNoDtx | TfAutoGainControl gives 3, which already means TfEchoCancellation. A set
    /// of features has to be held as separate values, and a field left unset reads as TfStereo.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TF_STEREO")]
    TfStereo = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TF_NO_DTX")]
    TfNoDtx = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TF_AUTO_GAIN_CONTROL")]
    TfAutoGainControl = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TF_ECHO_CANCELLATION")]
    TfEchoCancellation = 3,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TF_NOISE_SUPPRESSION")]
    TfNoiseSuppression = 4,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TF_ENHANCED_NOISE_CANCELLATION")]
    TfEnhancedNoiseCancellation = 5,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TF_PRECONNECT_BUFFER")]
    TfPreconnectBuffer = 6,
  }

  public enum CaptureErrorKind {
    /// <summary>
    /// The C# names drop the CAPTURE_ERROR_KIND_ prefix, so Source here is
    /// CAPTURE_ERROR_KIND_SOURCE in the schema and in JSON. An error whose kind is missing reads as
    /// Source.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CAPTURE_ERROR_KIND_SOURCE")]
    Source = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CAPTURE_ERROR_KIND_RTC")]
    Rtc = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CAPTURE_ERROR_KIND_PANICKED")]
    Panicked = 2,
  }

  public enum CaptureExit {
    /// <summary>
    /// An exit with no value set reads as Stopped, so only an explicit 1 marks the stream as having
    /// reached its end.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CAPTURE_EXIT_STOPPED")]
    Stopped = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CAPTURE_EXIT_END_OF_STREAM")]
    EndOfStream = 1,
  }

  public enum CaptureSourceKind {
    /// <summary>
    /// A missing source kind reads as CaptureSourcePixel, and only the value 1 selects encoded
    /// input.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CAPTURE_SOURCE_PIXEL")]
    CaptureSourcePixel = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CAPTURE_SOURCE_ENCODED")]
    CaptureSourceEncoded = 1,
  }

  public enum ConnectionQuality {
    /// <summary>
    /// The numbers do not rank quality from worst to best: QualityLost is 3, above QualityExcellent
    /// at 2. Comparing values with &lt; or &gt; does not order them, so compare against named
    /// members. A missing value reads as QualityPoor.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("QUALITY_POOR")]
    QualityPoor = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("QUALITY_GOOD")]
    QualityGood = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("QUALITY_EXCELLENT")]
    QualityExcellent = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("QUALITY_LOST")]
    QualityLost = 3,
  }

  public enum ConnectionState {
    /// <summary>
    /// ConnReconnecting is 2, after ConnConnected, so a test such as state &gt;= ConnConnected also
    /// matches reconnecting. Test each state by name.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CONN_DISCONNECTED")]
    ConnDisconnected = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CONN_CONNECTED")]
    ConnConnected = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CONN_RECONNECTING")]
    ConnReconnecting = 2,
  }

  public enum ContinualGatheringPolicy {
    /// <summary>
    /// An unset policy reads as GatherOnce.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GATHER_ONCE")]
    GatherOnce = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GATHER_CONTINUALLY")]
    GatherContinually = 1,
  }

  public enum DataChannelState {
    /// <summary>
    /// The numbers follow the order connecting, open, closing, closed, and an unset state reads as
    /// DcConnecting.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DC_CONNECTING")]
    DcConnecting = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DC_OPEN")]
    DcOpen = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DC_CLOSING")]
    DcClosing = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DC_CLOSED")]
    DcClosed = 3,
  }

  public enum DataPacketKind {
    /// <summary>
    /// An unset kind reads as KindLossy, so a packet meant to be reliable needs KindReliable set
    /// explicitly.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("KIND_LOSSY")]
    KindLossy = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("KIND_RELIABLE")]
    KindReliable = 1,
  }

  public enum DataTrackErrorCode {
    /// <summary>
    /// Unknown is the zero member, so a code that was never set and a code reported as unknown both
    /// read as Unknown.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DATA_TRACK_ERROR_CODE_UNKNOWN")]
    Unknown = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DATA_TRACK_ERROR_CODE_INVALID_HANDLE")]
    InvalidHandle = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DATA_TRACK_ERROR_CODE_DUPLICATE_TRACK_NAME")]
    DuplicateTrackName = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DATA_TRACK_ERROR_CODE_TRACK_UNPUBLISHED")]
    TrackUnpublished = 3,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DATA_TRACK_ERROR_CODE_BUFFER_FULL")]
    BufferFull = 4,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DATA_TRACK_ERROR_CODE_SUBSCRIPTION_CLOSED")]
    SubscriptionClosed = 5,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DATA_TRACK_ERROR_CODE_CANCELLED")]
    Cancelled = 6,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DATA_TRACK_ERROR_CODE_PROTOCOL_ERROR")]
    ProtocolError = 7,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DATA_TRACK_ERROR_CODE_INTERNAL")]
    Internal = 8,
  }

  public enum DegradationPreference {
    /// <summary>
    /// No member has the number 3: casting 3 to this type gives an unnamed value whose ToString is
    /// "3", and Enum.IsDefined returns false for it. MaintainFramerateAndResolution is a member of
    /// its own at 4, not a flag combination, since 1 | 2 would be 3.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DEGRADATION_PREFERENCE_BALANCED")]
    Balanced = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DEGRADATION_PREFERENCE_MAINTAIN_FRAMERATE")]
    MaintainFramerate = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DEGRADATION_PREFERENCE_MAINTAIN_RESOLUTION")]
    MaintainResolution = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DEGRADATION_PREFERENCE_MAINTAIN_FRAMERATE_AND_RESOLUTION")]
    MaintainFramerateAndResolution = 4,
  }

  public enum DisconnectReason {
    /// <summary>
    /// A missing reason reads as UnknownReason. The other sixteen members run from 1 to 16 with no
    /// gaps.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("UNKNOWN_REASON")]
    UnknownReason = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLIENT_INITIATED")]
    ClientInitiated = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DUPLICATE_IDENTITY")]
    DuplicateIdentity = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("SERVER_SHUTDOWN")]
    ServerShutdown = 3,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("PARTICIPANT_REMOVED")]
    ParticipantRemoved = 4,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("ROOM_DELETED")]
    RoomDeleted = 5,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("STATE_MISMATCH")]
    StateMismatch = 6,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("JOIN_FAILURE")]
    JoinFailure = 7,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("MIGRATION")]
    Migration = 8,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("SIGNAL_CLOSE")]
    SignalClose = 9,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("ROOM_CLOSED")]
    RoomClosed = 10,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("USER_UNAVAILABLE")]
    UserUnavailable = 11,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("USER_REJECTED")]
    UserRejected = 12,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("SIP_TRUNK_FAILURE")]
    SipTrunkFailure = 13,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CONNECTION_TIMEOUT")]
    ConnectionTimeout = 14,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("MEDIA_FAILURE")]
    MediaFailure = 15,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("AGENT_ERROR")]
    AgentError = 16,
  }

  public enum DtlsRole {
    /// <summary>
    /// An unset role reads as DtlsClient, not DtlsUnknown, because DtlsUnknown is 2. A missing role
    /// cannot be told apart from a client role by value alone.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DTLS_CLIENT")]
    DtlsClient = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DTLS_SERVER")]
    DtlsServer = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DTLS_UNKNOWN")]
    DtlsUnknown = 2,
  }

  public enum DtlsTransportState {
    /// <summary>
    /// An unset transport state reads as DtlsTransportNew. DtlsTransportClosed is 3 and
    /// DtlsTransportFailed is 4.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DTLS_TRANSPORT_NEW")]
    DtlsTransportNew = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DTLS_TRANSPORT_CONNECTING")]
    DtlsTransportConnecting = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DTLS_TRANSPORT_CONNECTED")]
    DtlsTransportConnected = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DTLS_TRANSPORT_CLOSED")]
    DtlsTransportClosed = 3,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DTLS_TRANSPORT_FAILED")]
    DtlsTransportFailed = 4,
  }

}
