/*
 * Checks a tile envelope returned for a job in this order: the fixed magic, header fields that
 * must match the job, a SHA-256 digest over the compressed body, and a zlib body that must inflate
 * to exactly width × height × 5 ushort values. On success it returns the header fields plus a
 * SHA-256 digest of the decompressed channels. Each expected failure becomes false with the
 * exception's message instead of a throw.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Alritix;

public readonly struct WorldweaverTileEnvelopeInfo(int schema, long seed, int tileX, int tileZ,
    int width, int height, string modelRevision, byte[] contentDigest)
{
    public readonly int Schema = schema, TileX = tileX, TileZ = tileZ, Width = width, Height = height;
    public readonly long Seed = seed;
    public readonly string ModelRevision = modelRevision;
    /// <summary>
    /// SHA-256 of the decompressed channel bytes, not of the compressed body whose digest travels
    /// in the header.
    /// </summary>
    public readonly byte[] ContentDigest = contentDigest;
}

/// <summary>Independent verification of a versioned terrain tile envelope against its assigned job.</summary>
public static class WorldweaverTileVerifier
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("ELIODIF1");
    public static bool TryVerify(byte[] envelope, WorldweaverJob expected,
        out WorldweaverTileEnvelopeInfo info, out string error)
    {
        // The outputs are set first, so a failed check leaves info as default and error holding
        // the reason.
        info = default; error = "";
        try
        {
            if (envelope is null || envelope.Length == 0 || envelope.Length > WorldweaverCodec.MaxEnvelopeBytes)
                throw new InvalidDataException("Tile envelope size is invalid.");
            using var input = new MemoryStream(envelope, writable: false);
            using var reader = new BinaryReader(input, Encoding.UTF8, leaveOpen: true);
            // ReadBytes returns fewer bytes on a short input, so a truncated magic fails the
            // comparison rather than throwing.
            if (!reader.ReadBytes(Magic.Length).SequenceEqual(Magic)) throw new InvalidDataException("Tile envelope magic is invalid.");
            // Header after the 8 magic bytes: schema int32, seed int64, tile x, tile z, width and
            // height as int32, length-prefixed revision, compressed length int32, then a 32-byte
            // SHA-256.
            var schema = reader.ReadInt32();
            var seed = reader.ReadInt64();
            var tileX = reader.ReadInt32();
            var tileZ = reader.ReadInt32();
            var width = reader.ReadInt32();
            var height = reader.ReadInt32();
            var revision = reader.ReadString();
            var compressedLength = reader.ReadInt32();
            var compressedDigest = reader.ReadBytes(32);
            // Identity is compared before any hashing or inflating, so a tile for another job is
            // rejected cheaply.
            if (schema != expected.TileSchema || seed != expected.Seed || tileX != expected.TileX || tileZ != expected.TileZ ||
                width != expected.TileSize || height != expected.TileSize || !revision.Equals(expected.ModelRevision, StringComparison.Ordinal))
                throw new InvalidDataException("Tile identity does not match its assigned job.");
            // The compressed body must be exactly the remaining bytes; nothing may trail it.
            if (compressedLength < 0 || compressedLength != input.Length - input.Position)
                throw new InvalidDataException("Compressed tile length is invalid.");
            var compressed = reader.ReadBytes(compressedLength);
            // The digest covers the compressed bytes and is checked before decompression starts.
            if (!SHA256.HashData(compressed).SequenceEqual(compressedDigest)) throw new InvalidDataException("Compressed tile digest does not match.");
            // Five ushort channels per cell, so a 256 × 256 tile needs 655360 bytes; checked turns
            // an overflowing product into an OverflowException, which the catch turns into false.
            var expectedPayloadLength = checked(width * height * 5 * sizeof(ushort));
            var channels = new byte[expectedPayloadLength];
            using var compressedInput = new MemoryStream(compressed, writable: false);
            using var zlib = new ZLibStream(compressedInput, CompressionMode.Decompress);
            var offset = 0;
            while (offset < channels.Length)
            {
                // Read may return fewer bytes than asked, so the loop keeps filling the buffer; 0
                // means the stream ended short of the declared dimensions.
                var count = zlib.Read(channels, offset, channels.Length - offset);
                if (count <= 0) throw new InvalidDataException("Tile channels are truncated.");
                offset += count;
            }
            // One more readable byte means the body inflates past width × height × 5 ushort
            // values.
            if (zlib.ReadByte() != -1) throw new InvalidDataException("Tile channels exceed their declared dimensions.");
            var digest = SHA256.HashData(channels);
            info = new WorldweaverTileEnvelopeInfo(schema, seed, tileX, tileZ, width, height, revision, digest);
            return true;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or OverflowException or CryptographicException or FormatException)
        {
            error = exception.Message;
            return false;
        }
    }
}
