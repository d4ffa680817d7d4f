/*
 * Validates and builds the JSON frames of a call signaling protocol, with separate rules for
 * presence connections and per-call connections. Parse rejects frames over MaxFrame UTF-8 bytes,
 * then applies the field rules for the message type in "t", returning a cloned root element or
 * default. The JsonElement helpers turn missing or mistyped fields into default, null or -1, so
 * checks can chain without throwing. ReadInvite uses CallUuid to tie an invite to its parent call,
 * First builds the opening request, and DialNumber normalizes a typed phone number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrideDex;

internal static class Wire {
	/// <summary>
	/// The limit counts UTF-8 bytes, not chars, so an é uses two of the 16,384.
	/// </summary>
	internal const int MaxFrame = 16_384;
	/// <summary>
	/// \A and \z anchor the whole string, so a trailing newline cannot pass as it could with $. A
	/// child id is SV plus 32 lowercase hex digits.
	/// </summary>
	private static readonly Regex ChildId = new("\\ASV[0-9a-f]{32}\\z");
	/// <summary>
	/// Because SV is allowed here, every valid child id also passes as a parent id.
	/// </summary>
	private static readonly Regex ParentId = new("\\A(?:SV|CA)[0-9a-f]{32}\\z");
	private static readonly Regex ResumeToken = new("\\A[0-9a-f]{32}\\z");
	/// <summary>
	/// This is the namespace for the name-based UUID that CallUuid derives. Changing it changes
	/// every expected invite uuid.
	/// </summary>
	private static readonly Guid CallNamespace = Guid.Parse("71489c73-9efe-40ee-8aae-802057dc0d06");
	/// <summary>
	/// Allows 1 to 32 characters from the digits, * and #, and uppercase A to D only.
	/// </summary>
	internal static readonly Regex Digits = new("\\A[0-9*#A-D]{1,32}\\z");

	/// <summary>
	/// Returns default (Undefined) when value is not an object or lacks the property, so lookups
	/// chain through missing levels.
	/// </summary>
	internal static JsonElement Get(this JsonElement value, string name) => value.ValueKind == JsonValueKind.Object &&
		value.TryGetProperty(name, out var child) ? child : default;

	internal static string? Text(this JsonElement value, string name) {
		var child = value.Get(name);
		return child.ValueKind == JsonValueKind.String ? child.GetString() : null;
	}

	/// <summary>
	/// Returns -1 for a value that is missing, non-numeric, fractional, outside long or negative.
	/// For example, 2.5 fails TryGetInt64 and gives -1.
	/// </summary>
	internal static long Number(this JsonElement value, string name) {
		var child = value.Get(name);
		return child.ValueKind == JsonValueKind.Number && child.TryGetInt64(out var number) && number >= 0 ? number : -1;
	}

	/// <summary>
	/// Narrows the result to int: -1 or a value above int.MaxValue, such as 3000000000, becomes
	/// null.
	/// </summary>
	internal static int? Code(this JsonElement value, string name = "code") {
		var number = value.Number(name);
		return number is < 0 or > int.MaxValue ? null : (int)number;
	}

	internal static bool Bounded(string? value, int max) => value != null && value.Length > 0 && value.Length <= max;
	/// <summary>
	/// Accepts only an absolute ws or wss URL of at most 512 chars, so an https URL fails.
	/// </summary>
	internal static bool Signal(string? value) => Bounded(value, 512) && Uri.TryCreate(value, UriKind.Absolute, out var url) &&
		url.Scheme is "ws" or "wss";

	/// <summary>
	/// Requires the lowercase hyphenated form. TryParseExact accepts uppercase hex, but the round
	/// trip then differs because ToString("D") writes lowercase.
	/// </summary>
	internal static bool DeviceId(string? value) => Guid.TryParseExact(value, "D", out var parsed) &&
		string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

	/// <summary>
	/// Builds a version 5 UUID per RFC 4122 from a SHA-1 hash of the namespace's big-endian bytes
	/// followed by the UTF-8 parent id.
	/// </summary>
	internal static string CallUuid(string parentId) {
		var left = CallNamespace.ToByteArray(bigEndian: true);
		var right = Encoding.UTF8.GetBytes(parentId);
		var bytes = new byte[left.Length + right.Length];
		left.CopyTo(bytes, 0); right.CopyTo(bytes, left.Length);
		var hash = SHA1.HashData(bytes);
		// Sets the version nibble to 5 and the variant bits to 10. For example, 0xe7 at byte 6
		// becomes 0x57.
		hash[6] = (byte)((hash[6] & 0x0f) | 0x50); hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
		return new Guid(hash.AsSpan(0, 16), bigEndian: true).ToString("D");
	}

	/// <summary>
	/// Allows at most 16 distinct names with string values of up to 512 chars each. A 17th name, a
	/// non-string value or a longer string turns the whole result into null. For a duplicate name,
	/// the last value wins.
	/// </summary>
	private static Dictionary<string, string>? Parameters(JsonElement value) {
		if (value.ValueKind != JsonValueKind.Object) return null;
		var output = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var pair in value.EnumerateObject()) {
			if (output.Count == 16 || pair.Value.ValueKind != JsonValueKind.String || pair.Value.GetString()!.Length > 512) return null;
			output[pair.Name] = pair.Value.GetString()!;
		}
		return output;
	}

	internal static Invite? ReadInvite(JsonElement value) {
		var id = value.Text("id"); var from = value.Text("from"); var to = value.Text("to"); var ticket = value.Text("ticket");
		var signal = value.Text("signal"); var expires = value.Number("exp"); var parameters = Parameters(value.Get("params"));
		// The checks short-circuit in order, so to! is dereferenced only after Bounded has ruled
		// out null, and parent is matched only after TryGetValue has found it.
		if (value.Number("v") != 1 || value.Text("type") != "call" || !ChildId.IsMatch(id ?? "") || parameters == null ||
			!parameters.TryGetValue("parentCallSid", out var parent) || !ParentId.IsMatch(parent) ||
			!string.Equals(value.Text("uuid"), CallUuid(parent), StringComparison.Ordinal) || !Bounded(from, 64) || !Bounded(to, 64) ||
			!to!.StartsWith("client:", StringComparison.Ordinal) || !Bounded(ticket, 2048) || !Signal(signal) || expires < 0) return null;
		return new Invite(id!, parent, value.Text("uuid")!, from!, to!, parameters, ticket!, signal!, expires);
	}

	/// <summary>
	/// presence chooses between the registration message set and the per-call set. outgoing allows
	/// ringing and widens the accepted end reasons.
	/// </summary>
	internal static JsonElement Parse(string text, bool presence, bool outgoing = false) {
		if (Encoding.UTF8.GetByteCount(text) > MaxFrame) return default;
		// The document is disposed when the try block exits, which is why an accepted root is
		// cloned.
		try { using var doc = JsonDocument.Parse(text);
			var value = doc.RootElement; var correlation = value.Get("rid");
			// A rid that is present must be a string of 1 to 64 chars, while an absent rid is
			// allowed.
			if (correlation.ValueKind != default && !Bounded(value.Text("rid"), 64)) return default;
			var sid = value.Text("callSid") ?? ""; var time = value.Number("serverTime"); var heartbeat = value.Number("heartbeatSec"); var reason = value.Text("reason");
			// A type that is not listed, or not allowed for this presence and outgoing pair, falls
			// to _ and fails. For example, a well-formed ready frame fails when presence is true.
			var ok = value.Text("t") switch {
				"pong" => value.Number("n") >= 0 && time >= 0,
				"error" => value.Code() is not null && value.Text("message") is { Length: <= 256 } && value.Get("fatal").ValueKind is JsonValueKind.True or JsonValueKind.False &&
					(value.Get("callSid").ValueKind == default || ChildId.IsMatch(sid)),
				"registered" when presence => DeviceId(value.Text("deviceId")) && value.Number("expiresAt") >= 0 && heartbeat > 0 && time >= 0,
				"unregistered" when presence => reason is "expired" or "client" or "revoked",
				"invite" when presence => ReadInvite(value.Get("ssv")) != null,
				"ready" when !presence => ChildId.IsMatch(sid) && ParentId.IsMatch(value.Text("parentCallSid") ?? "") && value.Text("state") is "won" or "ringing" &&
					Bounded(value.Text("from"), 64) && Bounded(value.Text("to"), 64) && Parameters(value.Get("params")) is { } parameters &&
					parameters.GetValueOrDefault("parentCallSid") == value.Text("parentCallSid") && value.Number("ringDeadline") >= 0 &&
					ResumeToken.IsMatch(value.Text("resumeToken") ?? "") && heartbeat > 0 && time >= 0,
				"join" when !presence => ChildId.IsMatch(sid) && Signal(value.Text("url")) && Bounded(value.Text("token"), 4096) &&
					ParentId.IsMatch(value.Text("room") ?? "") && Bounded(value.Text("identity"), 128) && value.Text("identity")!.StartsWith("u:", StringComparison.Ordinal),
				"connected" when !presence => ChildId.IsMatch(sid), "ringing" when outgoing => ChildId.IsMatch(sid) && value.Get("early").ValueKind is JsonValueKind.True or JsonValueKind.False,
				"cancel" when !presence => ChildId.IsMatch(sid) && reason is "answered_elsewhere" or "caller_hung_up" or "deadline" or "failed",
				"ended" when !presence => ChildId.IsMatch(sid) && EndReason(reason, outgoing) && (value.Get("code").ValueKind == default || value.Code() != null), _ => false,
			};
			return ok ? value.Clone() : default; } catch (JsonException) { return default; }
	}

	/// <summary>
	/// Five reasons are valid in either direction. Outgoing calls add dial outcomes such as busy,
	/// and incoming calls add only rejected.
	/// </summary>
	private static bool EndReason(string? reason, bool outgoing) => reason is "hangup" or "remote_hangup" or "media_timeout" or "time_limit" or "failed" ||
		(outgoing ? reason is "busy" or "declined" or "no_answer" or "unavailable" or "invalid_number" or "refused" : reason == "rejected");

	/// <summary>
	/// A resume request carries the token as resumeToken and omits app and os, while any other kind
	/// carries it as ticket.
	/// </summary>
	internal static string First(string kind, DeviceInfo device, string rid, string ticket, string? sid = null, string? number = null) {
		var value = new Dictionary<string, object?> { ["t"] = kind, ["v"] = 1, ["sdk"] = Limit(device.SdkVersion, 32), ["platform"] = "linux", ["rid"] = rid };
		value[kind == "resume" ? "resumeToken" : "ticket"] = ticket;
		if (sid != null) value["callSid"] = sid;
		if (number != null) value["to"] = number;
		if (kind != "resume") { if (device.AppVersion.Length > 0) value["app"] = Limit(device.AppVersion, 64); if (device.OsVersion.Length > 0) value["os"] = Limit(device.OsVersion, 64); }
		return JsonSerializer.Serialize(value);
	}

	private static string Limit(string value, int length) => value[..Math.Min(length, value.Length)];

	internal static string? DialNumber(string input) {
		var builder = new StringBuilder();
		// Everything from the first "ext", in any letter case, is dropped before scanning.
		var extension = input.IndexOf("ext", StringComparison.OrdinalIgnoreCase);
		if (extension >= 0) input = input[..extension];
		foreach (var rune in input.EnumerateRunes()) {
			var category = Rune.GetUnicodeCategory(rune);
			// Any Unicode decimal digit becomes ASCII, so Arabic-Indic ٣ appends 3. A pause or
			// wait mark ends the number. Whitespace, dashes, format chars, brackets, dots, slashes
			// and the minus sign are skipped. Anything else, such as + or a letter, is kept for
			// the final regex to judge.
			if (category == UnicodeCategory.DecimalDigitNumber) builder.Append((int)Rune.GetNumericValue(rune));
			else if (rune.Value is ',' or ';' or 'P' or 'W' or 'X' or 'p' or 'w' or 'x') break;
			else if (!Rune.IsWhiteSpace(rune) && category is not (UnicodeCategory.Format or UnicodeCategory.DashPunctuation) && rune.Value is not ('(' or ')' or '.' or '/' or '[' or ']' or '\u2212')) builder.Append(rune);
		}
		var number = builder.ToString();
		// The result must be at most 31 chars of an optional + and digits. A number of 6 chars or
		// fewer that starts with 112 or 911 gives null, so "911" and "112345" fail while
		// "9115551234" passes.
		return number.Length <= 31 && Regex.IsMatch(number, "\\A\\+?[0-9]+\\z") && (number.Length > 6 || (!number.StartsWith("112", StringComparison.Ordinal) && !number.StartsWith("911", StringComparison.Ordinal))) ? number : null;
	}
}
