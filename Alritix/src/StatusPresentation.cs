/*
 * Turns live server figures into a JSON status reply. It picks a message from a theme, fills in
 * placeholders, colours text with named colours or per-character gradients, and shrinks the reply
 * until it fits 32767 characters. Render is the only entry point. Under a lock it re-reads the
 * theme file at most every five seconds through Reload, which checks the JSON, the colours and an
 * optional PNG icon before swapping theme and icon together. A failed reload keeps the previous
 * pair in place.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Alritix;

public sealed class StatusPresentation
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, MaxDepth = 16 };
    /// <summary>
    /// Index-aligned with Colors: the name at position i stands for the RGB value at position i,
    /// and WireColor relies on this pairing.
    /// </summary>
    private static readonly string[] ColorNames = ["black", "dark_blue", "dark_green", "dark_aqua", "dark_red", "dark_purple", "gold", "gray", "dark_gray", "blue", "green", "aqua", "red", "light_purple", "yellow", "white"];
    private static readonly int[] Colors = [0, 0xAA, 0xAA00, 0xAAAA, 0xAA0000, 0xAA00AA, 0xFFAA00, 0xAAAAAA, 0x555555, 0x5555FF, 0x55FF55, 0x55FFFF, 0xFF5555, 0xFF55FF, 0xFFFF55, 0xFFFFFF];
    private readonly object gate = new();
    private readonly string? path;
    private readonly Action<string> log;
    private readonly long started = Environment.TickCount64;
    /// <summary>
    /// Starts at zero, so the first Render with a path always reloads.
    /// </summary>
    private long nextCheck;
    private StatusTheme theme = new();
    private string? favicon, lastError;

    public StatusPresentation(string? path = null, Action<string>? log = null)
    {
        // A blank path disables reloading, so the default theme stays in use for the object's
        // lifetime.
        this.path = string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path);
        this.log = log ?? Console.WriteLine;
    }

    public string Render(ServerStatusData status, string fallback, int protocol, StatusCustomization? custom = null)
    {
        // Theme and favicon are copied together under the lock, so one render never mixes an old
        // icon with a new theme.
        StatusTheme active; string? icon; lock (gate) { if (path is not null && Environment.TickCount64 >= nextCheck) { nextCheck = Environment.TickCount64 + 5000; Reload(); } active = theme; icon = favicon; }
        // Precedence: maintenance, then the custom description, then rotation, then the fallback.
        // Rotation example: with RotationSeconds 10, three messages and 25000 ms elapsed, 25000 /
        // 10000 = 2 and 2 % 3 = 2, so the third message shows. Validate keeps RotationSeconds at 1
        // or more, so the division cannot be by zero.
        var messages = active.Maintenance ? active.MaintenanceMessage : custom?.Description is { } description ? [new() { Text = Limit(description, 2048) }] : active.Messages.Length > 0 ? active.Messages[(int)((Environment.TickCount64 - started) / (active.RotationSeconds * 1000L) % active.Messages.Length)] : [new() { Text = Limit(fallback ?? "Alritix server", 2048).Replace("\\n", "\n") }];
        var extra = new List<object>(); var text = new StringBuilder();
        foreach (var part in messages)
        {
            // Each part is capped at 512 minus the text already used, so the whole description
            // never passes 512 characters.
            string content = Limit(Expand(part.Text), 512 - text.Length); text.Append(content);
            if (part.GradientTo is null) { extra.Add(new { text = content, color = WireColor(part.Color, protocol), bold = part.Bold, italic = part.Italic }); continue; }
            int from = Rgb(part.Color), to = Rgb(part.GradientTo); var runes = content.EnumerateRunes().ToArray();
            for (int i = 0; i < runes.Length; i++)
            {
                // The colour is interpolated per rune, so surrogate pairs stay whole. For #FF0000
                // to #0000FF over three runes, t is 0, 0.5 and 1. The middle rune gets red and
                // blue of 127.5, which round to 128, giving #800080.
                double t = runes.Length <= 1 ? 0 : (double)i / (runes.Length - 1);
                int ch(int shift) => (int)Math.Round((from >> shift & 255) * (1 - t) + (to >> shift & 255) * t);
                string color = $"#{ch(16) << 16 | ch(8) << 8 | ch(0):x6}";
                extra.Add(new { text = runes[i].ToString(), color = WireColor(color, protocol), bold = part.Bold, italic = part.Italic });
            }
        }
        // At most 12 lines, each capped at 256 before and after expansion. Every entry uses the
        // empty GUID.
        var hover = (custom?.Hover ?? active.Hover).Take(12).Select(line => new { name = Limit(Expand(Limit(line, 256)), 256), id = Guid.Empty.ToString() }).ToArray();
        var response = new Dictionary<string, object?>
        { ["version"] = new { name = "Alritix " + Limit(status.Version, 128), protocol = -1 }, ["players"] = new { max = Math.Max(0, status.MaxPlayers), online = Math.Max(0, status.Players), sample = hover }, ["description"] = new { text = "", extra } };
        if (icon is not null) response["favicon"] = icon;
        string json = JsonSerializer.Serialize(response);
        // First fallback: drop the per-part colour list and keep only the plain concatenated text.
        if (json.Length > 32767)
        {
            response["description"] = new { text = text.ToString() }; json = JsonSerializer.Serialize(response);
        }
        // Last fallback: remove the icon.
        if (json.Length > 32767) { response.Remove("favicon"); json = JsonSerializer.Serialize(response); }
        return json;

        string Expand(string text) => Limit((text ?? "").Replace("{online}", status.Players.ToString(CultureInfo.InvariantCulture)).Replace("{max}", status.MaxPlayers.ToString(CultureInfo.InvariantCulture)).Replace("{version}", Limit(status.Version, 128)).Replace("{queued}", Math.Max(0, custom?.Queued ?? 0).ToString(CultureInfo.InvariantCulture)), 2048);
    }

    private void Reload()
    {
        try
        {
            StatusTheme next = File.Exists(path) ? JsonSerializer.Deserialize<StatusTheme>(ReadBounded(path!), JsonOptions)! : new();
            Validate(next);
            string? icon = null;
            if (!string.IsNullOrWhiteSpace(next.Icon))
            {
                // The icon path is resolved relative to the theme file's directory.
                var bytes = ReadBounded(Path.GetFullPath(next.Icon, Path.GetDirectoryName(path!)!));
                ValidateIcon(bytes); icon = "data:image/png;base64," + Convert.ToBase64String(bytes);
            }
            // These three assignments run only after every check has passed, so a failure leaves
            // the old theme and icon untouched.
            theme = next; favicon = icon; lastError = null;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            // The message is logged only when it changes, so an error that repeats every five
            // seconds is logged once.
            if (lastError != exception.Message) log("[status] Keeping the last valid presentation: " + exception.Message);
            lastError = exception.Message;
        }
    }

    private static byte[] ReadBounded(string file)
    {
        using var stream = File.OpenRead(file); using var output = new MemoryStream(); var buffer = new byte[4096];
        int count;
        // The size is checked before each chunk is written, so the output buffer never grows past
        // 64 KiB.
        while ((count = stream.Read(buffer)) > 0) { if (output.Length + count > 65536) throw new InvalidDataException("Status files must be at most 64 KiB."); output.Write(buffer, 0, count); }
        return output.ToArray();
    }

    private static void Validate(StatusTheme value)
    {
        // The RotationSeconds bounds protect the division in Render.
        if (value is null || value.Messages is null || value.Messages.Length > 16 || value.Hover is null || value.Hover.Length > 12 || value.Hover.Any(x => x is null || x.Length > 256) || value.RotationSeconds is < 1 or > 86400) throw new InvalidDataException("Invalid status theme: use up to 16 messages, 12 hover lines, and rotationSeconds 1..86400.");
        // The maintenance message goes through the same checks as the rotating ones.
        foreach (var message in value.Messages.Append(value.MaintenanceMessage))
        {
            if (message is null || message.Length == 0 || message.Length > 32 || message.Any(x => x is null || x.Text is null) || message.Sum(x => x.Text!.Length) > 512) throw new InvalidDataException("A status message needs 1..32 parts and at most 512 characters.");
            // Rgb is called only for its exception on an unknown colour.
            foreach (var part in message) { Rgb(part.Color); if (part.GradientTo is not null) Rgb(part.GradientTo); }
        }
    }

    private static void ValidateIcon(byte[] png)
    {
        byte[] signature = [137, 80, 78, 71, 13, 10, 26, 10];
        // 45 bytes is the smallest layout accepted here: an 8-byte signature, a 25-byte IHDR chunk
        // and a 12-byte IEND chunk. IHDR must come first, with its 13-byte length, and width and
        // height of 64 at offsets 16 and 20.
        if (png.Length is < 45 or > 16384 || !png.AsSpan(0, 8).SequenceEqual(signature) || BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(8)) != 13 || Encoding.ASCII.GetString(png, 12, 4) != "IHDR" || BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16)) != 64 || BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(20)) != 64) throw new InvalidDataException("Status icon must be a 64 x 64 PNG, at most 16 KiB.");
        bool idat = false; int offset = 8;
        while (offset <= png.Length - 12)
        {
            // Each chunk has 12 bytes around its data: length, type and CRC. A length that would
            // run past the end stops the walk.
            uint length = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(offset)); if ((ulong)length > (ulong)(png.Length - offset - 12)) break;
            string type = Encoding.ASCII.GetString(png, offset + 4, 4); uint crc = 0xffffffff;
            // CRC-32 over the type and data bytes, computed bit by bit with the reflected
            // polynomial.
            for (int i = offset + 4; i < offset + 8 + (int)length; i++) { crc ^= png[i]; for (int bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ (uint)((crc & 1) == 0 ? 0 : 0xedb88320); }
            if (~crc != BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(offset + 8 + (int)length))) break;
            // The icon is accepted only when an empty IEND ends exactly at the last byte and at
            // least one IDAT came before it.
            offset += (int)length + 12; idat |= type == "IDAT"; if (type == "IEND" && length == 0 && idat && offset == png.Length) return;
        }
        throw new InvalidDataException("Status icon has invalid PNG chunks or checksums.");
    }

    private static int Rgb(string color)
    {
        int index = Array.IndexOf(ColorNames, color);
        if (index >= 0) return Colors[index];
        // Named colours are checked first. Otherwise only '#' followed by six hex digits parses; a
        // null colour falls through to the exception.
        if (color?.Length == 7 && color[0] == '#' && int.TryParse(color.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int hex)) return hex;
        throw new InvalidDataException("Status colors must be Minecraft color names or #RRGGBB.");
    }

    private static string WireColor(string color, int protocol)
    {
        // Protocols from 735 up receive hex colours unchanged. Older ones get the nearest named
        // colour.
        if (protocol >= 735 || !color.StartsWith("#", StringComparison.Ordinal)) return color;
        int rgb = Rgb(color), best = 0, distance = int.MaxValue;
        for (int i = 0; i < Colors.Length; i++)
        {
            int r = (rgb >> 16) - (Colors[i] >> 16), g = ((rgb >> 8) & 255) - ((Colors[i] >> 8) & 255), b = (rgb & 255) - (Colors[i] & 255), d = r * r + g * g + b * b;
            // Distance is squared Euclidean over RGB, and the strict comparison makes ties keep
            // the lower index. #800080 is 3528 from dark_purple, so that name wins.
            if (d < distance) { best = i; distance = d; }
        }
        return ColorNames[best];
    }

    private static string Limit(string value, int max)
    {
        value ??= ""; if (max <= 0) return "";
        if (value.Length <= max) return value;
        // Cutting before a trailing high surrogate avoids splitting a pair. Limit("a😀", 2) returns
        // "a".
        if (char.IsHighSurrogate(value[max - 1])) max--;
        return value[..max];
    }
}
