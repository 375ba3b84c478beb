/*
 * Encodes the two opening handshake messages: the client's hello with identity, color, version and
 * block type count, and the server's welcome with spawn, day, world id and feature flags. The
 * readers treat trailing fields as optional. They check how many bytes remain in the stream and
 * fall back to defaults when fields are absent, so shorter messages still decode.
 */
using System.IO;

namespace Alritix;

public readonly struct HelloData
{
    public readonly string Uid;
    public readonly string Name;
    public readonly byte ColorIndex;
    public readonly int VersionMajor;
    public readonly int VersionMinor;
    public readonly int VersionPatch;
    public readonly int BlockTypeCount;

    public HelloData(string uid, string name, byte colorIndex, int versionMajor, int versionMinor, int versionPatch, int blockTypeCount = 0)
    {
        // Null strings become empty, so writers never receive null.
        Uid = uid ?? "";
        Name = name ?? "";
        ColorIndex = colorIndex;
        VersionMajor = versionMajor;
        VersionMinor = versionMinor;
        VersionPatch = versionPatch;
        // blockTypeCount is 0 when a caller omits it.
        BlockTypeCount = blockTypeCount;
    }
}

public readonly struct WelcomeData
{
    public readonly int OwnerId;
    public readonly double GameDay;
    public readonly float SpawnX;
    public readonly float SpawnY;
    public readonly float SpawnZ;
    public readonly bool ClaimsActive;
    // True when the territory UI should be shown. An old server omits the byte and
    // it then follows ClaimsActive.
    public readonly bool TerritoryUi;
    // True when the world has block-based vertical collision. An old server omits
    // the byte, which reads as true.
    public readonly bool SolidFloor;
    // Stable identifier for the loaded world.
    public readonly string WorldId;
    public readonly bool HomeCompass;
    public readonly bool PulleyLifts;
    public readonly bool Fishing;
    public readonly bool ArchitectsChisel;

    public WelcomeData(int ownerId, double gameDay, float spawnX, float spawnY, float spawnZ, bool claimsActive, bool territoryUi, bool solidFloor = true,
        string worldId = "", bool homeCompass = false, bool pulleyLifts = false, bool fishing = false, bool architectsChisel = false)
    {
        OwnerId = ownerId;
        GameDay = gameDay;
        SpawnX = spawnX;
        SpawnY = spawnY;
        SpawnZ = spawnZ;
        ClaimsActive = claimsActive;
        TerritoryUi = territoryUi;
        SolidFloor = solidFloor;
        WorldId = worldId ?? "";
        HomeCompass = homeCompass;
        PulleyLifts = pulleyLifts;
        Fishing = fishing;
        ArchitectsChisel = architectsChisel;
    }
}

public static class HandshakeCodec
{
    public static void WriteHello(BinaryWriter writer, HelloData hello)
    {
        if (writer == null) throw new ArgumentNullException(nameof(writer));
        // BinaryWriter writes strings with a length prefix, so ReadHello must read the fields in
        // this same order.
        writer.Write(hello.Uid);
        writer.Write(hello.Name);
        writer.Write(hello.ColorIndex);
        writer.Write(hello.VersionMajor);
        writer.Write(hello.VersionMinor);
        writer.Write(hello.VersionPatch);
        writer.Write(hello.BlockTypeCount);
    }

    public static HelloData ReadHello(BinaryReader reader)
    {
        if (reader == null) throw new ArgumentNullException(nameof(reader));
        var uid = reader.ReadString();
        var name = reader.ReadString();
        var color = reader.ReadByte();
        int vMajor = 0, vMinor = 0, vPatch = 0;
        // The three version numbers are read only when all twelve bytes remain; otherwise the
        // version stays 0.0.0.
        if (Remaining(reader) >= sizeof(int) * 3)
        {
            vMajor = reader.ReadInt32();
            vMinor = reader.ReadInt32();
            vPatch = reader.ReadInt32();
        }
        // A missing block type count reads as 0.
        int blockTypeCount = Remaining(reader) >= sizeof(int) ? reader.ReadInt32() : 0;
        return new HelloData(uid, name, color, vMajor, vMinor, vPatch, blockTypeCount);
    }

    public static void WriteWelcome(BinaryWriter writer, WelcomeData welcome)
    {
        if (writer == null) throw new ArgumentNullException(nameof(writer));
        writer.Write(welcome.OwnerId);
        writer.Write(welcome.GameDay);
        writer.Write(welcome.SpawnX);
        writer.Write(welcome.SpawnY);
        writer.Write(welcome.SpawnZ);
        writer.Write(welcome.ClaimsActive);
        writer.Write(welcome.TerritoryUi);
        writer.Write(welcome.SolidFloor);
        // Every field up to WorldId is always written; the flags after it are optional.
        writer.Write(welcome.WorldId ?? "");
        // Flags are written only up to the last true one, and each earlier flag is still written
        // even when false; e.g. with only Fishing true the bytes are false, false, true.
        // ReadWelcome reads absent flags as false.
        if (welcome.HomeCompass || welcome.PulleyLifts || welcome.Fishing || welcome.ArchitectsChisel)
            writer.Write(welcome.HomeCompass);
        if (welcome.PulleyLifts || welcome.Fishing || welcome.ArchitectsChisel)
            writer.Write(welcome.PulleyLifts);
        if (welcome.Fishing || welcome.ArchitectsChisel) writer.Write(welcome.Fishing);
        // This line runs only when ArchitectsChisel is true, so the literal true is its value.
        if (welcome.ArchitectsChisel) writer.Write(true);
    }

    public static WelcomeData ReadWelcome(BinaryReader reader)
    {
        if (reader == null) throw new ArgumentNullException(nameof(reader));
        int ownerId = reader.ReadInt32();
        double gameDay = reader.ReadDouble();
        float spawnX = reader.ReadSingle();
        float spawnY = reader.ReadSingle();
        float spawnZ = reader.ReadSingle();
        // A missing ClaimsActive byte reads as false.
        bool claimsActive = Remaining(reader) > 0 && reader.ReadBoolean();
        bool territoryUi = Remaining(reader) > 0 ? reader.ReadBoolean() : claimsActive;
        bool solidFloor = Remaining(reader) > 0 ? reader.ReadBoolean() : true;
        string worldId = Remaining(reader) > 0 ? reader.ReadString() : "";
        bool homeCompass = Remaining(reader) > 0 && reader.ReadBoolean();
        bool pulleyLifts = Remaining(reader) > 0 && reader.ReadBoolean();
        bool fishing = Remaining(reader) > 0 && reader.ReadBoolean();
        bool architectsChisel = Remaining(reader) > 0 && reader.ReadBoolean();
        return new WelcomeData(ownerId, gameDay, spawnX, spawnY, spawnZ, claimsActive, territoryUi, solidFloor, worldId, homeCompass, pulleyLifts, fishing, architectsChisel);
    }

    /// <summary>
    /// Returns 0 for a non-seekable stream, so every optional field then falls back to its default
    /// even when bytes follow.
    /// </summary>
    private static long Remaining(BinaryReader reader) =>
        reader.BaseStream.CanSeek ? reader.BaseStream.Length - reader.BaseStream.Position : 0L;
}
