/*
 * Serialises each protocol message with BinaryWriter and reads it back with BinaryReader, one
 * Write/Read pair per message type. Each pair must list fields in the same order and width, since
 * the bytes name neither a field nor the message type, so the caller has to know which Read to
 * call. Strings use BinaryWriter's length-prefixed UTF-8 form and integers are little-endian. It
 * also derives the model revision string that jobs and tile envelopes must match exactly.
 */
using System.Globalization;

namespace Alritix;

public static class WorldweaverCodec
{
    /// <summary>
    /// MaxEnvelopeBytes is 8 MiB (8 × 1024 × 1024) and caps a tile envelope when writing, when
    /// reading and in the verifier.
    /// </summary>
    public const int ProtocolVersion = 2, MaxEnvelopeBytes = 8388608;
    /// <summary>
    /// A CurrentTileSize of 256 with 5 ushort channels gives a decompressed payload of 655360 bytes
    /// in the verifier.
    /// </summary>
    public const int CurrentTileSchema = 1, CurrentTileSize = 256, CurrentDiffusionWorldScale = 8;
    public const int CurrentTerrainCalibrationVersion = 2;
    public const string CurrentModelAssetRevision = "ad2df557eca5645f588766101cf3bc3682455c3e";
    /// <summary>
    /// Evaluated once at type initialisation; with scale 8 and calibration 2 it is the asset
    /// revision followed by -worldscale8-terrain2.
    /// </summary>
    public static readonly string CurrentModelRevision = ModelRevisionForWorldScale(CurrentDiffusionWorldScale);

    /// <summary>The model artefact revision combined with the world scale and terrain calibration version.</summary>
    public static string ModelRevisionForWorldScale(int worldScale)
    {
        if (worldScale <= 0) throw new ArgumentOutOfRangeException(nameof(worldScale), "The Diffusion world scale must be positive.");
        // Invariant culture keeps the digits the same on every machine, so both sides compute an
        // identical string for the verifier's ordinal comparison.
        return CurrentModelAssetRevision
            + "-worldscale" + worldScale.ToString(CultureInfo.InvariantCulture)
            + "-terrain" + CurrentTerrainCalibrationVersion.ToString(CultureInfo.InvariantCulture);
    }

    public static void WriteCapability(BinaryWriter writer, WorldweaverCapability value)
    { writer.Write(value.Enabled); writer.Write(value.ProtocolVersion); writer.Write(value.ModelRevision ?? ""); writer.Write(value.MaxTileSize); }

    public static WorldweaverCapability ReadCapability(BinaryReader reader) => new(reader.ReadBoolean(),
        reader.ReadInt32(), reader.ReadString(), reader.ReadInt32());

    public static void WriteJob(BinaryWriter writer, WorldweaverJob value)
    {
        // Layout: job id uint64, seed int64, then tile x, tile z, size and schema as int32, then
        // the revision string.
        writer.Write(value.JobId); writer.Write(value.Seed); writer.Write(value.TileX); writer.Write(value.TileZ);
        writer.Write(value.TileSize); writer.Write(value.TileSchema); writer.Write(value.ModelRevision ?? "");
    }

    public static WorldweaverJob ReadJob(BinaryReader reader) => new(reader.ReadUInt64(), reader.ReadInt64(),
        reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadString());

    public static void WriteResult(BinaryWriter writer, WorldweaverResult value)
    {
        // Checking before any write keeps an oversized envelope from leaving a partial message in
        // the stream.
        if (value.TileEnvelope.Length > MaxEnvelopeBytes) throw new InvalidDataException("Worldweaver tile envelope is too large.");
        // Write(byte[]) emits no length of its own, so the int32 length has to precede the bytes.
        writer.Write(value.JobId); writer.Write(value.TileEnvelope.Length); writer.Write(value.TileEnvelope);
    }

    public static WorldweaverResult ReadResult(BinaryReader reader)
    {
        var jobId = reader.ReadUInt64();
        var length = reader.ReadInt32();
        // The envelope must fill exactly the rest of the stream, so a result has to be read from a
        // seekable stream holding only that message; negative lengths and trailing bytes both
        // fail.
        if (length is < 0 or > MaxEnvelopeBytes || reader.BaseStream.Length - reader.BaseStream.Position != length)
            throw new InvalidDataException("Worldweaver result length is invalid.");
        var envelope = reader.ReadBytes(length);
        // ReadBytes returns a shorter array rather than throwing when the stream ends early, hence
        // the length check.
        return envelope.Length == length ? new WorldweaverResult(jobId, envelope) : throw new EndOfStreamException();
    }

    public static void WriteAgentChallenge(BinaryWriter writer, WorldweaverAgentChallenge value)
    { writer.Write(value.ServerId ?? ""); writer.Write(value.Nonce ?? ""); writer.Write(value.WorldScale); }
    public static WorldweaverAgentChallenge ReadAgentChallenge(BinaryReader reader) => new(reader.ReadString(), reader.ReadString(), reader.ReadInt32());

    public static void WriteAgentHello(BinaryWriter writer, WorldweaverAgentHello value)
    {
        writer.Write(value.Ticket ?? ""); writer.Write(value.Nonce ?? ""); writer.Write(value.InstanceId ?? "");
        writer.Write(value.ProtocolVersion); writer.Write(value.ModelRevision ?? ""); writer.Write(value.MaxTileSize);
    }
    public static WorldweaverAgentHello ReadAgentHello(BinaryReader reader) => new(reader.ReadString(), reader.ReadString(),
        reader.ReadString(), reader.ReadInt32(), reader.ReadString(), reader.ReadInt32());

    public static void WriteAgentWelcome(BinaryWriter writer, WorldweaverAgentWelcome value)
    { writer.Write(value.Uid ?? ""); writer.Write(value.Name ?? ""); writer.Write(value.Points); writer.Write(value.RewardPerTile); }
    public static WorldweaverAgentWelcome ReadAgentWelcome(BinaryReader reader) => new(reader.ReadString(), reader.ReadString(), reader.ReadInt32(), reader.ReadInt32());

    public static void WriteReward(BinaryWriter writer, WorldweaverReward value)
    {
        writer.Write(value.JobId); writer.Write(value.TileX); writer.Write(value.TileZ);
        writer.Write(value.AwardedPoints); writer.Write(value.TotalPoints); writer.Write(value.Message ?? "");
    }

    public static WorldweaverReward ReadReward(BinaryReader reader) => new(reader.ReadUInt64(), reader.ReadInt32(), reader.ReadInt32(),
        reader.ReadInt32(), reader.ReadInt32(), reader.ReadString());
}
