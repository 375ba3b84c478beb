/*
 * Validates and serializes offers of downloadable client mods, and frames plugin-to-plugin
 * messages. WriteOffers and ReadOffers both run Validate on every offer, so a bad offer fails on
 * either end. The reader first bounds each string through ReadText and then rejects repeated id
 * and runtime pairs. A message is a channel id, then an Int32 length, then raw bytes.
 */
using System.Text;
namespace Alritix;

/// <summary>
/// Client mod offer, validated on both sides of the connection.
/// </summary>
public sealed record ClientModOffer(
	string Plugin,
	string Id,
	string Name,
	string Version,
	string DownloadUrl,
	string Sha256,
	string RuntimeIdentifier);

public static class ClientModCodec
{
	public const int MaxOffers = 32;
	public const int MaxPayload = 256 * 1024;

	/// <summary>
	/// Allows 1 to 64 ASCII letters, digits, hyphens, dots or underscores, with no leading or
	/// trailing dot.
	/// </summary>
	public static bool ValidId(string id) =>
		!string.IsNullOrEmpty(id) && id.Length <= 64 && !id.StartsWith('.') && !id.EndsWith('.') &&
		id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

	public static void Validate(ClientModOffer o)
	{
		// Every field must be non-null and free of control characters. The version must parse as
		// System.Version and be at most 32 characters long. The URL must be absolute https with no
		// user info or fragment. The hash must be exactly 64 hex digits.
		if (new[] { o.Plugin, o.Id, o.Name, o.Version, o.DownloadUrl, o.Sha256, o.RuntimeIdentifier }
				.Any(s => s is null || s.Any(char.IsControl)) ||
			!ValidId(o.Id) || string.IsNullOrWhiteSpace(o.Name) || o.Name.Length > 96 ||
			o.Plugin.Length > 96 || !Version.TryParse(o.Version, out _) || o.Version.Length > MaxOffers ||
			o.DownloadUrl.Length > 2048 || !Uri.TryCreate(o.DownloadUrl, UriKind.Absolute, out var url) ||
			url.Scheme != "https" || !string.IsNullOrEmpty(url.UserInfo) || !string.IsNullOrEmpty(url.Fragment) ||
			o.Sha256.Length != 64 || !o.Sha256.All(Uri.IsHexDigit) || !ValidId(o.RuntimeIdentifier))
			throw new InvalidDataException("Invalid mod offer: use an HTTPS ZIP URL, SHA-256 and exact version/runtime.");
	}

	static string ReadText(BinaryReader r, int max)
	{
		// The 7-bit length prefix matches the one BinaryWriter.Write(string) emits. The byte count
		// is capped at four times the character limit before any bytes are read.
		var n = r.Read7BitEncodedInt();
		if (n < 0 || n > max * 4)
			throw new InvalidDataException("Mod field too long.");
		var bytes = r.ReadBytes(n);
		if (bytes.Length != n)
			throw new EndOfStreamException();
		// The throwing decoder rejects invalid UTF-8 rather than replacing it, and the character
		// limit is then checked on the decoded text.
		var text = new UTF8Encoding(false, true).GetString(bytes);
		if (text.Length > max || text.Any(char.IsControl))
			throw new InvalidDataException("Invalid mod text.");
		return text;
	}

	public static void WriteOffers(BinaryWriter w, IReadOnlyList<ClientModOffer> offers)
	{
		if (offers.Count > MaxOffers)
			throw new InvalidDataException("Too many mod offers.");
		w.Write(offers.Count);
		foreach (var o in offers)
		{
			Validate(o);
			w.Write(o.Plugin);
			w.Write(o.Id);
			w.Write(o.Name);
			w.Write(o.Version);
			w.Write(o.DownloadUrl);
			w.Write(o.Sha256);
			w.Write(o.RuntimeIdentifier);
		}
	}

	public static ClientModOffer[] ReadOffers(BinaryReader r)
	{
		var count = r.ReadInt32();
		if (count < 0 || count > MaxOffers)
			throw new InvalidDataException("Invalid mod offer count.");
		var offers = new ClientModOffer[count];
		var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		for (int i = 0; i < count; i++)
		{
			// The per-field limits match those Validate enforces, in the order WriteOffers writes
			// the fields.
			var o = new ClientModOffer(
				ReadText(r, 96), ReadText(r, 64), ReadText(r, 96), ReadText(r, 32),
				ReadText(r, 2048), ReadText(r, 64), ReadText(r, 64));
			Validate(o);
			// The key is id plus runtime, compared ignoring case, so one mod may be offered once
			// per runtime.
			if (!ids.Add(o.Id + '/' + o.RuntimeIdentifier))
				throw new InvalidDataException("Duplicate mod offer.");
			offers[i] = o;
		}
		return offers;
	}

	/// <summary>Namespaced plugin-to-plugin message.</summary>
	public static void WriteMessage(BinaryWriter w, string channel, byte[] payload)
	{
		if (!ValidId(channel) || payload is null || payload.Length > MaxPayload)
			throw new InvalidDataException("Invalid mod message.");
		w.Write(channel);
		// The length goes out as a fixed Int32, not a 7-bit prefix, and ReadMessage reads it back
		// the same way.
		w.Write(payload.Length);
		w.Write(payload);
	}

	public static (string Channel, byte[] Payload) ReadMessage(BinaryReader r)
	{
		var channel = ReadText(r, 64);
		var n = r.ReadInt32();
		// A zero-length payload is allowed, and payloads up to 256 KiB are accepted.
		if (!ValidId(channel) || n < 0 || n > MaxPayload)
			throw new InvalidDataException("Invalid mod message.");
		var payload = r.ReadBytes(n);
		if (payload.Length != n)
			throw new EndOfStreamException();
		return (channel, payload);
	}
}
