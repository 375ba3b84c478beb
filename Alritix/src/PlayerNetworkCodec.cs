/*
 * Encodes player movement input and full remote player snapshots into a BinaryWriter, and decodes
 * them in the same field order. Trailing fields are optional on read. HasRemaining lets a reader
 * fill Sneaking, Seated, Disguise, shield flags and the sleep pose with defaults when the payload
 * stops early. Because optional fields are read strictly in order, a writer can leave off a later
 * field only by leaving off everything after it too, which is why WriteState emits the shield byte
 * whenever a sleep pose follows. BedSleepPose carries the bed cell and block for sleeping players.
 */
using System.IO;

namespace Alritix;

/// <summary>一名玩家的移动输入。</summary>
public readonly struct PlayerMovementData {
    public readonly float X, Y, Z, Yaw, Pitch;
    public readonly ItemType Held;
    public readonly byte Vehicle;
    public readonly bool Sneaking, Seated;

    public PlayerMovementData(float x, float y, float z,
        float yaw, float pitch, ItemType held, byte vehicle,
        bool sneaking, bool seated = false) {
        X = x;
        Y = y;
        Z = z;
        Yaw = yaw;
        Pitch = pitch;
        Held = held;
        Vehicle = vehicle;
        Sneaking = sneaking;
        Seated = seated;
    }
}

/// <summary>睡眠姿势：床所在格与床方块。</summary>
public readonly struct BedSleepPose {
    public readonly Vector3i Cell;
    public readonly BlockType Block;

    public BedSleepPose(Vector3i cell, BlockType block) {
        Cell = cell;
        Block = block;
    }
}

/// <summary>远程玩家快照。</summary>
public sealed class PlayerStateData {
    public int OwnerId;
    public float X, Y, Z, Yaw, Pitch;
    public GameMode Mode;
    public byte ColorIndex;
    public string Name = "";
    public string Uid = "";
    /// <summary>
    /// WriteState and ReadState always transfer exactly four armour entries.
    /// </summary>
    public readonly ItemType[] Armor = new ItemType[4];
    public ItemType Held;
    public byte Vehicle;
    public BlockType Disguise;
    public bool Sneaking, Seated;
    public bool ShieldEquipped, ShieldRaised;
    /// <summary>
    /// A null pose writes nothing after the shield byte, and the reader leaves it null when no
    /// bytes remain.
    /// </summary>
    public BedSleepPose? SleepPose;
}

/// <summary>玩家移动与状态的共用编解码器。</summary>
public static class PlayerNetworkCodec {
    public static void WriteMovement(BinaryWriter writer,
        PlayerMovementData movement) {
        if (writer == null)
            throw new System.ArgumentNullException(nameof(writer));
        writer.Write(movement.X);
        writer.Write(movement.Y);
        writer.Write(movement.Z);
        writer.Write(movement.Yaw);
        writer.Write(movement.Pitch);
        writer.Write((ushort)movement.Held);
        writer.Write(movement.Vehicle);
        writer.Write(movement.Sneaking);
        writer.Write(movement.Seated);
    }

    public static PlayerMovementData ReadMovement(BinaryReader reader) {
        if (reader == null)
            throw new System.ArgumentNullException(nameof(reader));
        var x = reader.ReadSingle();
        var y = reader.ReadSingle();
        var z = reader.ReadSingle();
        var yaw = reader.ReadSingle();
        var pitch = reader.ReadSingle();
        var held = (ItemType)reader.ReadUInt16();
        var vehicle = reader.ReadByte();
        // X through Vehicle are required. Sneaking and Seated fall back to false when the payload
        // ends early.
        var sneaking = HasRemaining(reader) && reader.ReadBoolean();
        var seated = HasRemaining(reader) && reader.ReadBoolean();
        return new PlayerMovementData(
            x, y, z, yaw, pitch, held, vehicle, sneaking, seated);
    }

    public static void WriteState(BinaryWriter writer,
        PlayerStateData state) {
        if (writer == null)
            throw new System.ArgumentNullException(nameof(writer));
        if (state == null)
            throw new System.ArgumentNullException(nameof(state));
        writer.Write(state.OwnerId);
        writer.Write(state.X);
        writer.Write(state.Y);
        writer.Write(state.Z);
        writer.Write(state.Yaw);
        writer.Write(state.Pitch);
        writer.Write((byte)state.Mode);
        writer.Write(state.ColorIndex);
        writer.Write(state.Name ?? "");
        writer.Write(state.Uid ?? "");
        writer.Write((ushort)state.Held);
        writer.Write(state.Vehicle);
        for (int i = 0; i < 4; i++)
            writer.Write((ushort)state.Armor[i]);
        writer.Write((ushort)state.Disguise);
        writer.Write(state.Sneaking);
        writer.Write(state.Seated);
        // The shield byte is written even without a shield whenever a pose follows. Without it,
        // the reader would take the pose's first byte as shield flags.
        if (state.ShieldEquipped || state.SleepPose.HasValue)
            writer.Write((byte)((state.ShieldEquipped
                ? state.ShieldRaised ? 3 : 1 : 0)));
        if (state.SleepPose.HasValue)
            WriteSleepPose(writer, state.SleepPose.Value);
    }

    public static PlayerStateData ReadState(BinaryReader reader) {
        if (reader == null)
            throw new System.ArgumentNullException(nameof(reader));
        var state = new PlayerStateData {
            OwnerId = reader.ReadInt32(),
            X = reader.ReadSingle(), Y = reader.ReadSingle(), Z = reader.ReadSingle(),
            Yaw = reader.ReadSingle(), Pitch = reader.ReadSingle(),
            Mode = (GameMode)reader.ReadByte(),
            ColorIndex = reader.ReadByte(),
            Name = reader.ReadString(),
            Uid = reader.ReadString(),
            Held = (ItemType)reader.ReadUInt16(),
            Vehicle = reader.ReadByte(),
        };
        for (int i = 0; i < 4; i++)
            state.Armor[i] = (ItemType)reader.ReadUInt16();
        // Each optional field checks for remaining bytes on its own and takes its default if none
        // are left.
        state.Disguise = (BlockType)(HasRemaining(reader) ? reader.ReadUInt16() : 0);
        state.Sneaking = HasRemaining(reader) && reader.ReadBoolean();
        state.Seated = HasRemaining(reader) && reader.ReadBoolean();
        byte shield = HasRemaining(reader) ? reader.ReadByte() : (byte)0;
        state.ShieldEquipped = (shield & 1) != 0;
        // Raised is honoured only when the equipped bit is set, so a byte of 2 reads as no shield.
        state.ShieldRaised = state.ShieldEquipped && (shield & 2) != 0;
        if (HasRemaining(reader))
            state.SleepPose = ReadSleepPose(reader);
        return state;
    }

    /// <summary>
    /// A pose is three Int32 cell coordinates followed by a UInt16 block, 14 bytes in all.
    /// </summary>
    public static void WriteSleepPose(BinaryWriter writer,
        BedSleepPose pose) {
        writer.Write(pose.Cell.X);
        writer.Write(pose.Cell.Y);
        writer.Write(pose.Cell.Z);
        writer.Write((ushort)pose.Block);
    }

    public static BedSleepPose ReadSleepPose(BinaryReader reader) {
        return new BedSleepPose(
            new Vector3i(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()),
            (BlockType)reader.ReadUInt16());
    }

    /// <summary>
    /// On a non-seekable stream this is always false, so every optional field takes its default and
    /// its bytes stay unread.
    /// </summary>
    private static bool HasRemaining(BinaryReader reader) {
        return reader.BaseStream.CanSeek &&
               reader.BaseStream.Position < reader.BaseStream.Length;
    }
}
