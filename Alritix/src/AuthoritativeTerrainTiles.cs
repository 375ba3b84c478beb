/*
 * Loads terrain tiles from a cache directory, verifies each file before parsing it, and turns
 * per-cell elevation and climate values into terrain samples. The provider keeps every tile it has
 * read in memory, keyed by tile coordinates. It reads a tile from disk the first time a point
 * inside it is sampled. A tile that is absent or fails verification makes SampleAt throw
 * AuthoritativeTerrainTileMissingException.
 */
using System.IO.Compression;
using System.Text;

namespace Alritix;

/// <summary>
/// A grid of Width by Height cells; each array holds one value per cell, in the order given by
/// Index.
/// </summary>
public sealed class AuthoritativeTerrainTile
{
    public readonly long Seed;
    public readonly int TileX, TileZ, Width, Height;
    public readonly string Revision;
    public readonly short[] ElevationMeters, TemperatureTenths;
    public readonly ushort[] TemperatureVariationTenths, PrecipitationMillimeters, PrecipitationVariationTenths;

    public AuthoritativeTerrainTile(long seed, int tileX, int tileZ, int width, int height, string revision,
        short[] elevationMeters, short[] temperatureTenths, ushort[] temperatureVariationTenths,
        ushort[] precipitationMillimeters, ushort[] precipitationVariationTenths)
    {
        Seed = seed; TileX = tileX; TileZ = tileZ; Width = width; Height = height; Revision = revision;
        ElevationMeters = elevationMeters; TemperatureTenths = temperatureTenths;
        TemperatureVariationTenths = temperatureVariationTenths;
        PrecipitationMillimeters = precipitationMillimeters; PrecipitationVariationTenths = precipitationVariationTenths;
    }

    /// <summary>
    /// Row-major index with z as the row: cell (3, 2) in a 256-wide tile is 2 * 256 + 3 = 515.
    /// </summary>
    public int Index(int x, int z) => z * Width + x;
}

public sealed class AuthoritativeTerrainTileCache
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("ELIODIF1");
    public string DirectoryPath { get; }

    public AuthoritativeTerrainTileCache(string directoryPath) => DirectoryPath = Path.GetFullPath(directoryPath);

    /// <summary>
    /// Files are laid out as a revision folder, then a seed folder, then tileX_tileZ.edt.
    /// </summary>
    public string PathFor(long seed, int tileX, int tileZ, string revision)
        => Path.Combine(DirectoryPath, SafeRevision(revision), seed.ToString(), $"{tileX}_{tileZ}.edt");

    /// <summary>
    /// Checks only that the file exists, not that it verifies.
    /// </summary>
    public bool Contains(long seed, int tileX, int tileZ, string revision)
        => File.Exists(PathFor(seed, tileX, tileZ, revision));

    /// <summary>
    /// Returns false when the file is absent, unreadable or invalid, instead of throwing for those
    /// cases.
    /// </summary>
    public bool TryRead(long seed, int tileX, int tileZ, string revision, out AuthoritativeTerrainTile tile)
    {
        tile = null;
        if (!File.Exists(PathFor(seed, tileX, tileZ, revision))) return false;
        try { tile = Read(seed, tileX, tileZ, revision); return true; }
        catch (IOException) { return false; }
        catch (InvalidDataException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// TryVerify checks the whole file before any field is parsed, and a failed check throws
    /// InvalidDataException. Header fields other than width, height and the compressed length are
    /// read only to move past them.
    /// </summary>
    public AuthoritativeTerrainTile Read(long seed, int tileX, int tileZ, string revision)
    {
        byte[] envelope = File.ReadAllBytes(PathFor(seed, tileX, tileZ, revision));
        var request = new WorldweaverJob(0, seed, tileX, tileZ, WorldweaverCodec.CurrentTileSize, WorldweaverCodec.CurrentTileSchema, revision);
        if (!WorldweaverTileVerifier.TryVerify(envelope, request, out _, out string error))
            throw new InvalidDataException("Authoritative terrain tile is invalid: " + error);
        using var input = new MemoryStream(envelope, writable: false);
        using var reader = new BinaryReader(input, Encoding.UTF8, leaveOpen: true);
        reader.ReadBytes(Magic.Length);
        reader.ReadInt32(); reader.ReadInt64(); reader.ReadInt32(); reader.ReadInt32();
        int width = reader.ReadInt32(), height = reader.ReadInt32();
        reader.ReadString();
        int compressedLength = reader.ReadInt32();
        reader.ReadBytes(32);
        byte[] compressed = reader.ReadBytes(compressedLength);
        // checked makes an overflowing cell count throw rather than wrap.
        int cells = checked(width * height);
        using var compressedStream = new MemoryStream(compressed, writable: false);
        using var decompressed = new ZLibStream(compressedStream, CompressionMode.Decompress);
        using var tileReader = new BinaryReader(decompressed, Encoding.UTF8, leaveOpen: false);
        // The decompressed payload holds five arrays of one value per cell, read in this order:
        // elevation, temperature, temperature variation, precipitation and precipitation
        // variation.
        return new AuthoritativeTerrainTile(seed, tileX, tileZ, width, height, revision,
            ReadInt16(tileReader, cells), ReadInt16(tileReader, cells),
            ReadUInt16(tileReader, cells), ReadUInt16(tileReader, cells), ReadUInt16(tileReader, cells));
    }

    private static short[] ReadInt16(BinaryReader reader, int count)
    {
        var values = new short[count];
        for (int i = 0; i < count; i++) values[i] = reader.ReadInt16();
        return values;
    }

    private static ushort[] ReadUInt16(BinaryReader reader, int count)
    {
        var values = new ushort[count];
        for (int i = 0; i < count; i++) values[i] = reader.ReadUInt16();
        return values;
    }

    /// <summary>
    /// Replaces every character other than letters, digits, '-' and '_' with '_', so the revision
    /// forms a single folder name.
    /// </summary>
    private static string SafeRevision(string revision)
    {
        var chars = revision.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '-' && chars[i] != '_') chars[i] = '_';
        return new string(chars);
    }
}

/// <summary>
/// Deriving from IOException lets handlers for IOException catch it too.
/// </summary>
public sealed class AuthoritativeTerrainTileMissingException : IOException
{
    public readonly int TileX, TileZ;
    public AuthoritativeTerrainTileMissingException(int tileX, int tileZ)
        : base($"Authoritative terrain tile ({tileX},{tileZ}) is not available.")
    {
        TileX = tileX; TileZ = tileZ;
    }
}

public sealed class CachedAuthoritativeTerrainProvider : ITerrainFieldProvider
{
    private readonly AuthoritativeTerrainTileCache cache;
    private readonly long seed;
    private readonly int tileSize;
    private readonly DiffusionTerrainCalibration calibration;
    private readonly object tileLock = new();
    /// <summary>
    /// Loaded tiles stay here for the provider's lifetime, guarded by tileLock.
    /// </summary>
    private readonly Dictionary<(int X, int Z), AuthoritativeTerrainTile> loaded = new();

    public TerrainGeneratorKind Kind => TerrainGeneratorKind.Diffusion;
    public int Version => 1;
    public string Revision { get; }

    public CachedAuthoritativeTerrainProvider(AuthoritativeTerrainTileCache cache, long seed,
        string revision = null, int tileSize = WorldweaverCodec.CurrentTileSize)
    {
        this.cache = cache; this.seed = seed; this.tileSize = tileSize;
        calibration = new DiffusionTerrainCalibration(seed);
        Revision = revision ?? WorldweaverCodec.CurrentModelRevision;
    }

    /// <summary>
    /// Only the lookup and load run under the lock; the tile's arrays are read after it is
    /// released.
    /// </summary>
    public TerrainFieldSample SampleAt(int worldX, int worldZ, int waterLevel)
    {
        int tileX = FloorDiv(worldX, tileSize), tileZ = FloorDiv(worldZ, tileSize);
        AuthoritativeTerrainTile tile;
        lock (tileLock)
        {
            if (!loaded.TryGetValue((tileX, tileZ), out tile))
            {
                if (!cache.TryRead(seed, tileX, tileZ, Revision, out tile))
                {
                    throw new AuthoritativeTerrainTileMissingException(tileX, tileZ);
                }
                loaded[(tileX, tileZ)] = tile;
            }
        }
        // The local cell is the offset inside the tile; with tile size 256, world x -1 is in tile
        // -1 at local 255.
        int localX = worldX - tileX * tileSize, localZ = worldZ - tileZ * tileSize, index = tile.Index(localX, localZ);
        float temperature = tile.TemperatureTenths[index] / 10f;
        float temperatureVariation = tile.TemperatureVariationTenths[index] / 10f;
        float precipitation = tile.PrecipitationMillimeters[index];
        // Stored tenths are scaled to whole units, and precipitation variation is then divided by
        // precipitation of at least 1, so 250 tenths at 100 mm gives 0.25.
        float precipitationVariation = tile.PrecipitationVariationTenths[index] / 10f / Math.Max(1f, precipitation);
        return calibration.SampleAt(worldX, worldZ, waterLevel, tile.ElevationMeters[index],
            temperature, temperatureVariation, precipitation, precipitationVariation);
    }

    public static int FloorDiv(int value, int divisor) => value < 0 ? -(((-value) + divisor - 1) / divisor) : value / divisor;
}
