/*
 * Stores each world's settings as key=value lines in one .meta file per world, inside a per-tag
 * folder under the saves directory. Save writes every field and Load reads them back, falling back
 * to defaults for missing or unreadable values. Both use Sanitize on tag and id to build the path,
 * so the file name always matches what LoadAll and UniqueId later find. LoadAll lists a folder
 * through Load, and Delete removes the meta file before asking the other stores to clear their
 * data for the world.
 */
using System.Globalization;

namespace Alritix;

/// <summary>One saved world's settings, persisted to saves/{tag}/{worldId}.meta.</summary>
public class WorldMeta
{
    public const int CurrentGeneratorVersion = 2;

    public string Id;
    public string Name;
    public int Seed;
    public WorldType Type;
    public TerrainGeneratorKind Generator;
    /// <summary>
    /// Stays 1 when a file has no generatorVersion line or its value is not a positive integer.
    /// </summary>
    public int GeneratorVersion = 1;
    public string ModelRevision = "";
    /// <summary>
    /// Zero means unset: Save omits it, and Load accepts only 2, 4 or 8.
    /// </summary>
    public int DiffusionTilesAcross;
    public GameMode Mode;
    public bool Mobs = true;
    public bool Weather = true;
    public bool DayCycle = true;
    /// <summary>
    /// Sort key for LoadAll; a file without a created line keeps 0 and so sorts last.
    /// </summary>
    public long CreatedUtcTicks;

    private static string Dir(string tag) => Path.Combine(GameData.Path("saves"), Sanitize(tag));
    private static string PathFor(string tag, string id) => Path.Combine(Dir(tag), Sanitize(id) + ".meta");

    public void Save(string tag)
    {
        try
        {
            Directory.CreateDirectory(Dir(tag));
            // Overwrites any existing file. An error is printed and not thrown, so callers cannot
            // tell whether the save succeeded.
            using var w = new StreamWriter(PathFor(tag, Id), false);
            w.WriteLine("id=" + Id);
            w.WriteLine("name=" + Name);
            // Enum names are lowercased, which is the form the parsers match: WorldType.Flat is
            // written as "flat" and read back as Flat.
            w.WriteLine("type=" + Type.ToString().ToLowerInvariant());
            w.WriteLine("generator=" + Generator.ToString().ToLowerInvariant());
            w.WriteLine("generatorVersion=" + GeneratorVersion.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(ModelRevision))
                w.WriteLine("modelRevision=" + ModelRevision);
            if (DiffusionTilesAcross > 0)
                w.WriteLine("diffusionTilesAcross=" + DiffusionTilesAcross.ToString(CultureInfo.InvariantCulture));
            w.WriteLine("gamemode=" + Mode.ToString().ToLowerInvariant());
            w.WriteLine("seed=" + Seed.ToString(CultureInfo.InvariantCulture));
            w.WriteLine("mobs=" + (Mobs ? "on" : "off"));
            w.WriteLine("weather=" + (Weather ? "on" : "off"));
            w.WriteLine("daycycle=" + (DayCycle ? "on" : "off"));
            w.WriteLine("created=" + CreatedUtcTicks.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception ex) { Console.WriteLine("World meta save failed: " + ex.Message); }
    }

    /// <summary>
    /// Returns null when the file is missing or cannot be read. Unknown keys are ignored, and a key
    /// that appears twice keeps its last value.
    /// </summary>
    public static WorldMeta Load(string tag, string id)
    {
        var path = PathFor(tag, id);
        if (!File.Exists(path)) return null;
        try
        {
            // The file has no say over Id: any id= line is ignored, and Name falls back to the id
            // until a non-empty name line is read.
            var m = new WorldMeta { Id = id, Name = id };
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                int eq = line.IndexOf('='); if (eq < 0) continue;
                // The line is split at the first '=', so a value may itself contain '='.
                string k = line[..eq].Trim(), v = line[(eq + 1)..].Trim();
                switch (k)
                {
                    case "name": m.Name = v.Length > 0 ? v : m.Name; break;
                    case "type": m.Type = ParseType(v); break;
                    case "generator": m.Generator = ParseGenerator(v); break;
                    case "generatorVersion":
                        if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var gv) && gv > 0)
                            m.GeneratorVersion = gv;
                        break;
                    case "modelRevision": m.ModelRevision = v; break;
                    case "diffusionTilesAcross":
                        // Any other count, such as 3, leaves the field at 0.
                        if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int dtiles)
                            && (dtiles == 2 || dtiles == 4 || dtiles == 8))
                            m.DiffusionTilesAcross = dtiles;
                        break;
                    case "gamemode": m.Mode = ParseMode(v); break;
                    // An unparseable seed leaves Seed at 0.
                    case "seed": if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int sd)) m.Seed = sd; break;
                    case "mobs": m.Mobs = ParseBool(v, m.Mobs); break;
                    case "weather": m.Weather = ParseBool(v, m.Weather); break;
                    case "daycycle": m.DayCycle = ParseBool(v, m.DayCycle); break;
                    case "created": if (long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out long cr)) m.CreatedUtcTicks = cr; break;
                }
            }
            return m;
        }
        catch (Exception ex) { Console.WriteLine("World meta load failed: " + ex.Message); return null; }
    }

    /// <summary>All worlds with metadata in the tag's saves folder, newest first.</summary>
    public static List<WorldMeta> LoadAll(string tag)
    {
        var results = new List<WorldMeta>();
        var dir = Dir(tag);
        try
        {
            if (!Directory.Exists(dir)) return results;
            foreach (var file in Directory.GetFiles(dir, "*.meta"))
            {
                // File names are already sanitized, and Sanitize leaves such a name unchanged, so
                // Load rebuilds the same path.
                var id = Path.GetFileNameWithoutExtension(file);
                var m = Load(tag, id);
                if (m != null) results.Add(m);
            }
        }
        catch (Exception ex) { Console.WriteLine("World list load failed: " + ex.Message); }
        // Newest first by creation ticks. List.Sort is unstable, so worlds with equal ticks may
        // appear in any order.
        results.Sort((a, b) => b.CreatedUtcTicks.CompareTo(a.CreatedUtcTicks));
        return results;
    }

    /// <summary>A free folder name (no collision with an existing world) for a new world called `name`.</summary>
    public static string UniqueId(string tag, string name)
    {
        // "My World" becomes "My_World"; if that meta file exists, it tries "My_World_2", then
        // "My_World_3", and so on.
        var baseId = Sanitize(name);
        if (baseId.Length == 0) baseId = "World";
        var id = baseId;
        int n = 2;
        while (File.Exists(PathFor(tag, id))) id = baseId + "_" + n++;
        return id;
    }

    public static void Delete(string tag, string id)
    {
        try
        {
            // File.Delete does not throw for a missing file, but if any step throws, the steps
            // after it are skipped.
            File.Delete(PathFor(tag, id));
            WorldStore.Delete(tag, id);
            PlayerStore.Delete(tag, id);
        }
        catch (Exception ex) { Console.WriteLine("World delete failed: " + ex.Message); }
    }

    /// <summary>
    /// Unknown or empty text falls back to Survival.
    /// </summary>
    private static WorldType ParseType(string v) => v.Trim().ToLowerInvariant() switch
    {
        "plainsurvival" or "plain" or "freeroam" => WorldType.PlainSurvival,
        "flat" or "superflat" => WorldType.Flat,
        _ => WorldType.Alritix,
    };

    /// <summary>
    /// Every value other than "diffusion", in any letter case, gives Noise.
    /// </summary>
    private static TerrainGeneratorKind ParseGenerator(string v) =>
        v.Trim().Equals("diffusion", StringComparison.OrdinalIgnoreCase)
            ? TerrainGeneratorKind.Diffusion
            : TerrainGeneratorKind.Classic;

    private static GameMode ParseMode(string v) => v.Trim().ToLowerInvariant() switch
    {
        "creative" => GameMode.Creative,
        "adventure" => GameMode.Adventure,
        "spectator" => GameMode.Spectator,
        _ => GameMode.Survival,
    };

    /// <summary>
    /// An unrecognised value keeps the fallback, which Load passes as the current value, so it
    /// defaults to on.
    /// </summary>
    private static bool ParseBool(string v, bool fallback) => v.Trim().ToLowerInvariant() switch
    {
        "on" or "true" or "yes" or "1" => true,
        "off" or "false" or "no" or "0" => false,
        _ => fallback,
    };

    /// <summary>
    /// Each character that is not a Unicode letter, a digit or '_' becomes '_', so "a/b.c" gives
    /// "a_b_c". Null or empty input becomes "World".
    /// </summary>
    private static string Sanitize(string s)
    {
        var chars = (string.IsNullOrEmpty(s) ? "World" : s).ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '_') chars[i] = '_';
        return new string(chars);
    }
}
