/*
 * Defines a structure template as a box of sizes plus a list of non-air blocks at offsets inside
 * that box. The code checks templates against fixed limits, builds one from a world selection, and
 * stores templates as JSON files in one directory. Capture reads every block in the selection and
 * then calls Validate, and Save validates again before writing, so a file written here passes the
 * same checks LoadAll applies when reading. LoadAll returns only the templates that pass, in file
 * name order, and collects a message for each file it skips.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alritix;

/// <summary>
/// One block of a template; X, Y and Z are offsets from the template's minimum corner and must fall
/// inside SizeX, SizeY and SizeZ.
/// </summary>
public sealed class AuthoredStructureBlock
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
    public BlockType Type { get; set; }
}

public sealed class AuthoredStructureTemplate
{
    public int Version { get; set; } = 1;
    public string Name { get; set; } = "structure";
    public int SizeX { get; set; }
    public int SizeY { get; set; }
    public int SizeZ { get; set; }
    public int GroundOffset { get; set; } = 1;
    public int RegionSizeChunks { get; set; } = 16;
    public int Rarity { get; set; } = 2;
    public int MinimumDistanceChunks { get; set; } = 12;
    public int MaxTerrainSpread { get; set; } = 8;
    public bool ClearVolume { get; set; } = true;
    public List<AuthoredStructureBlock> Blocks { get; set; } = new();

    /// <summary>
    /// Number of 16-block chunks the footprint spans, rounded up; for SizeX 40 this is (40 + 15) /
    /// 16 = 3.
    /// </summary>
    [JsonIgnore]
    public int WidthChunks => (SizeX + 16 - 1) / 16;

    [JsonIgnore]
    public int DepthChunks => (SizeZ + 16 - 1) / 16;

    /// <summary>
    /// Checks run in a fixed order, and the first failure sets error and returns false; error is
    /// null only on success. The region check refuses a template wider or deeper than
    /// RegionSizeChunks * 16 blocks, which is 256 blocks with the default of 16.
    /// </summary>
    public bool Validate(out string error)
    {
        if (Version != 1) { error = $"unsupported version {Version}"; return false; }
        if (string.IsNullOrWhiteSpace(Name)) { error = "name is empty"; return false; }
        if (SizeX <= 0 || SizeY <= 0 || SizeZ <= 0) { error = "dimensions must be positive"; return false; }
        long maxVolume = 250_000;
        if ((long)SizeX * SizeY * SizeZ > maxVolume) { error = "volume exceeds the WorldEdit limit"; return false; }
        if (RegionSizeChunks < 2 || RegionSizeChunks > 128) { error = "regionSizeChunks must be between 2 and 128"; return false; }
        if (WidthChunks > RegionSizeChunks || DepthChunks > RegionSizeChunks) { error = "structure does not fit inside its region"; return false; }
        if (Rarity < 1) { error = "rarity must be at least 1"; return false; }
        if (MinimumDistanceChunks < 0) { error = "minimumDistanceChunks cannot be negative"; return false; }
        if (MaxTerrainSpread < 0 || MaxTerrainSpread > 64) { error = "maxTerrainSpread must be between 0 and 64"; return false; }
        if (GroundOffset is < -64 or > 64) { error = "groundOffset must be between -64 and 64"; return false; }
        if (Blocks is null || Blocks.Count == 0) { error = "structure has no blocks"; return false; }
        // Air is rejected because Capture never records it, and generation either clears unlisted
        // cells to air or leaves them as they are, depending on ClearVolume.
        foreach (AuthoredStructureBlock block in Blocks)
        {
            if (block is null || block.X < 0 || block.X >= SizeX || block.Y < 0 || block.Y >= SizeY || block.Z < 0 || block.Z >= SizeZ)
            { error = "a block lies outside the declared dimensions"; return false; }
            if (!Enum.IsDefined(block.Type)) { error = $"unknown block id {(ushort)block.Type}"; return false; }
            if (block.Type == BlockType.Air) { error = "air blocks must be implicit"; return false; }
        }
        error = null;
        return true;
    }

    /// <summary>
    /// Returns false with a message for the player on any failure; on success, template holds the
    /// captured build under the normalized name. The volume check runs before the scan, so an
    /// oversized selection is refused without reading any blocks.
    /// </summary>
    public static bool Capture(IBlockWorld world, WorldEditSession selection, string name,
        int rarity, out AuthoredStructureTemplate template, out string error)
    {
        template = null;
        error = null;
        if (!selection.HasSelection) { error = "Set //pos1 and //pos2 around the build first."; return false; }
        if (selection.Volume > 250_000)
        { error = $"Selection too large ({selection.Volume} blocks, max 250000)."; return false; }
        if (!AuthoredStructureStore.TrySafeName(name, out string safeName))
        { error = "Use a name containing letters, numbers, '-' or '_'."; return false; }
        if (rarity is < 1 or > 10_000) { error = "Rarity must be between 1 and 10000."; return false; }

        // Scans the inclusive box from min to max and stores each non-air block relative to min,
        // so a block at min itself gets offsets 0, 0, 0.
        selection.Bounds(out Vector3i min, out Vector3i max);
        var blocks = new List<AuthoredStructureBlock>();
        for (int x = min.X; x <= max.X; x++)
            for (int y = min.Y; y <= max.Y; y++)
                for (int z = min.Z; z <= max.Z; z++)
                {
                    BlockType type = world.GetBlock(x, y, z);
                    if (type != BlockType.Air)
                        blocks.Add(new AuthoredStructureBlock { X = x - min.X, Y = y - min.Y, Z = z - min.Z, Type = type });
                }
        if (blocks.Count == 0) { error = "The selection contains no blocks."; return false; }

        template = new AuthoredStructureTemplate
        {
            Name = safeName,
            SizeX = max.X - min.X + 1,
            SizeY = max.Y - min.Y + 1,
            SizeZ = max.Z - min.Z + 1,
            Rarity = rarity,
            Blocks = blocks,
        };
        // Other settings keep their property defaults, and Validate still decides the result, for
        // example when the build is wider than the default region allows.
        return template.Validate(out error);
    }
}

public static class AuthoredStructureStore
{
    /// <summary>
    /// Property names are written in camelCase and read case-insensitively, and block types are
    /// stored as enum names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// An environment variable, when set and not blank, overrides the folder and is resolved to a
    /// full path; otherwise templates live in a Structures folder next to the application.
    /// </summary>
    public static string DirectoryPath
    {
        get
        {
            string configured = Environment.GetEnvironmentVariable("ALRITIX_STRUCTURES");
            return string.IsNullOrWhiteSpace(configured)
                ? Path.Combine(AppContext.BaseDirectory, "Structures") : Path.GetFullPath(configured);
        }
    }

    public static IReadOnlyList<AuthoredStructureTemplate> LoadAll(out List<string> errors)
    {
        errors = new List<string>();
        var templates = new List<AuthoredStructureTemplate>();
        string dir = DirectoryPath;
        if (!Directory.Exists(dir))
            return templates;
        // Files are read in case-insensitive name order, so the returned list stays the same from
        // run to run. The generator's per-region choice between templates depends on this order.
        foreach (string path in Directory.EnumerateFiles(dir, "*.json").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var template = JsonSerializer.Deserialize<AuthoredStructureTemplate>(File.ReadAllText(path), JsonOptions);
                // Covers a file whose JSON is the literal null, which deserializes to a null
                // template without throwing.
                string error = "empty file";
                if (template is null || !template.Validate(out error))
                {
                    errors.Add($"{Path.GetFileName(path)}: {error}");
                    continue;
                }
                templates.Add(template);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                errors.Add($"{Path.GetFileName(path)}: {ex.Message}");
            }
        }
        return templates;
    }

    /// <summary>
    /// Writes the template to a file named after its normalized name, replacing any existing file
    /// with that name.
    /// </summary>
    public static bool Save(AuthoredStructureTemplate template, out string path, out string error)
    {
        path = null;
        error = null;
        if (template is null || !template.Validate(out error)) return false;
        if (!TrySafeName(template.Name, out string safeName)) { error = "Invalid structure name."; return false; }
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            path = Path.Combine(DirectoryPath, safeName + ".json");
            // The JSON is written to a temporary file first and then moved over the target, so a
            // failed write leaves the previous file in place.
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(template, JsonOptions));
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Trims and lowercases the name, so names that differ only in case share one file. It then
    /// allows at most 64 characters made of letters, digits, '-' and '_'; null or blank input
    /// returns false.
    /// </summary>
    public static bool TrySafeName(string name, out string safeName)
    {
        safeName = name?.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(safeName) || safeName.Length > 64) return false;
        foreach (char ch in safeName)
            if (!char.IsLetterOrDigit(ch) && ch != '-' && ch != '_') return false;
        return safeName is not "." and not "..";
    }
}
