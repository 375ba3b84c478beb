/*
 * Converts a list of settlements and their NPCs to and from a count-prefixed binary stream. Write
 * and Read must keep the same field order. Both enforce a limit of 4096 on the settlement count
 * and on each settlement's NPC count, throwing InvalidDataException when it is exceeded.
 */
using System.IO;

namespace Alritix;

/// <summary>
/// Plain float triple for NPC positions, written as three floats.
/// </summary>
public readonly struct SettlementPosition
{
    public readonly float X, Y, Z;
    public SettlementPosition(float x, float y, float z) { X = x; Y = y; Z = z; }
}

public class SettlementNpc
{
    public SettlementPosition Pos;
    public string Name = "";
    public string Role = "";
}

public class Settlement
{
    public int Id;
    public SettlementKind Kind;
    public int ChunkX, ChunkZ;
    public string Name = "";
    public string DiscoveryHint = "";
    /// <summary>
    /// The list reference is readonly, so Read adds NPCs to it rather than replacing it.
    /// </summary>
    public readonly List<SettlementNpc> Npcs = [];
}

public static class SettlementCodec
{
    private const int MaxSettlements = 4096, MaxNpcsPerSettlement = 4096;

    public static void Write(BinaryWriter writer, IReadOnlyList<Settlement> settlements)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(settlements);
        // This check runs before anything is written.
        if (settlements.Count > MaxSettlements)
            throw new InvalidDataException("Settlement count exceeds the protocol limit.");

        writer.Write(settlements.Count);
        foreach (Settlement settlement in settlements)
        {
            writer.Write(settlement.Id);
            // Kind is stored as one byte, and Read casts that byte back.
            writer.Write((byte)settlement.Kind);
            // Null names and hints are written as empty strings, so they read back as empty rather
            // than null.
            writer.Write(settlement.Name ?? "");
            writer.Write(settlement.ChunkX);
            writer.Write(settlement.ChunkZ);
            writer.Write(settlement.DiscoveryHint ?? "");
            if (settlement.Npcs.Count > MaxNpcsPerSettlement)
                throw new InvalidDataException("Settlement NPC count exceeds the protocol limit.");
            writer.Write(settlement.Npcs.Count);
            foreach (SettlementNpc npc in settlement.Npcs)
            {
                writer.Write(npc.Name ?? "");
                writer.Write(npc.Role ?? "");
                writer.Write(npc.Pos.X); writer.Write(npc.Pos.Y); writer.Write(npc.Pos.Z);
            }
        }
    }

    public static List<Settlement> Read(BinaryReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        int settlementCount = ReadCount(reader, MaxSettlements, "settlement");
        // The count is already capped at 4096, so this initial capacity stays bounded whatever the
        // stream claims.
        List<Settlement> settlements = new(settlementCount);
        for (int i = 0; i < settlementCount; i++)
        {
            // Initializer assignments run in written order, so these reads consume Id, Kind, Name,
            // ChunkX, ChunkZ and DiscoveryHint in the order Write emits them.
            Settlement settlement = new()
            {
                Id = reader.ReadInt32(), Kind = (SettlementKind)reader.ReadByte(),
                Name = reader.ReadString(),
                ChunkX = reader.ReadInt32(), ChunkZ = reader.ReadInt32(),
                DiscoveryHint = reader.ReadString()
            };
            int npcCount = ReadCount(reader, MaxNpcsPerSettlement, "settlement NPC");
            for (int npcIndex = 0; npcIndex < npcCount; npcIndex++)
                settlement.Npcs.Add(new()
                {
                    Name = reader.ReadString(), Role = reader.ReadString(),
                    Pos = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle())
                });
            settlements.Add(settlement);
        }
        return settlements;
    }

    private static int ReadCount(BinaryReader reader, int maximum, string label)
    {
        int count = reader.ReadInt32();
        // Negative counts are rejected as well as oversized ones; zero is allowed.
        if (count < 0 || count > maximum)
            throw new InvalidDataException($"Invalid {label} count: {count}.");
        return count;
    }
}
