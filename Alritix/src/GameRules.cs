/*
 * Holds a world's gamerules as typed fields and gives them a text interface for commands. Names
 * are looked up through two static dictionaries built from Definitions and keyed by a normalized
 * form, so "Keep_Inventory", "keep-inventory" and "KEEPINVENTORY" all resolve to the canonical
 * "keepInventory". Get, SetBool and SetInt then switch on that exact canonical string. TrySet
 * parses and range-checks text before writing a field, CopyFrom copies every field from another
 * set, and Write and Read save the set as a fixed sequence of booleans followed by two integers.
 */
using System.Globalization;
using System.IO;

namespace Alritix;

public sealed class GameRuleSet
{
    public bool DoDaylightCycle = true;
    public bool DoEntityDrops = true;
    public bool DoMobSpawning = true;
    public bool FallDamage = true;
    public bool DoFireSpread = true;
    public bool FireDamage = true;
    public bool KeepInventory;
    public bool LogAdminCommands = true;
    public bool MobGriefing = true;
    public bool NaturalRegeneration = true;
    public bool Pvp = true;
    public bool ShowCoordinates = true;
    public bool ShowDeathMessages = true;
    public bool ShowTags = true;
    /// <summary>
    /// Values set through TrySet are clamped to 0 to 128, while Read stores whatever the stream
    /// holds.
    /// </summary>
    public int SpawnChunkRadius = 2;
    public int SpawnRadius;

    /// <summary>
    /// Each entry's Name is its canonical spelling, and its Kind decides how TrySet parses a value.
    /// A new rule also needs cases in Get, SetBool or SetInt, CopyFrom, Write and Read.
    /// </summary>
    public static readonly GameRuleDefinition[] Definitions =
    {
        new("doDaylightCycle", GameRuleValueKind.Boolean, "Whether the day/night clock advances"),
        new("doEntityDrops", GameRuleValueKind.Boolean, "Whether entities and players drop loot"),
        new("doMobSpawning", GameRuleValueKind.Boolean, "Whether mobs spawn naturally"),
        new("fallDamage", GameRuleValueKind.Boolean, "Whether fall damage hurts players"),
        new("doFireSpread", GameRuleValueKind.Boolean, "Whether fire ignites and consumes nearby flammable blocks"),
        new("fireDamage", GameRuleValueKind.Boolean, "Whether fire and lava hurt players"),
        new("keepInventory", GameRuleValueKind.Boolean, "Whether players keep items on death"),
        new("logAdminCommands", GameRuleValueKind.Boolean, "Whether admin command usage is logged"),
        new("mobGriefing", GameRuleValueKind.Boolean, "Whether mobs can alter terrain"),
        new("naturalRegeneration", GameRuleValueKind.Boolean, "Whether food naturally restores health"),
        new("pvp", GameRuleValueKind.Boolean, "Whether players can damage other players"),
        new("showCoordinates", GameRuleValueKind.Boolean, "Whether coordinates are shown on the HUD"),
        new("showDeathMessages", GameRuleValueKind.Boolean, "Whether death messages are broadcast"),
        new("showTags", GameRuleValueKind.Boolean, "Whether player and NPC name tags are shown"),
        new("spawnChunkRadius", GameRuleValueKind.Integer, "Spawn chunk radius value"),
        new("spawnRadius", GameRuleValueKind.Integer, "Random respawn radius around world spawn")
    };

    /// <summary>
    /// Static initializers run in textual order, so these two must stay below Definitions; placed
    /// above it, the builders would iterate a null array.
    /// </summary>
    private static readonly Dictionary<string, GameRuleDefinition> definitionsByKey = BuildDefinitions();
    private static readonly Dictionary<string, string> canonicalByKey = BuildCanonicalNames();

    /// <summary>
    /// Blank or whitespace names return null without touching the map.
    /// </summary>
    public static GameRuleDefinition? FindDefinition(string name) =>
        string.IsNullOrWhiteSpace(name) ? null : definitionsByKey.TryGetValue(Normalize(name), out var definition) ? definition : null;

    public static string? CanonicalName(string name) =>
        string.IsNullOrWhiteSpace(name) ? null : canonicalByKey.TryGetValue(Normalize(name), out var canonical) ? canonical : null;

    /// <summary>
    /// On an unknown name, canonical is null despite its declared type, value is empty and the
    /// result is false.
    /// </summary>
    public bool TryGet(string name, out string canonical, out string value)
    {
        canonical = CanonicalName(name)!;
        value = "";
        if (canonical == null) return false;
        value = Get(canonical);
        return true;
    }

    /// <summary>
    /// Matches case-sensitively, so callers must pass the canonical spelling from CanonicalName;
    /// any other string yields an empty string.
    /// </summary>
    public string Get(string canonical) => canonical switch
    {
        "doDaylightCycle" => Format(DoDaylightCycle),
        "doEntityDrops" => Format(DoEntityDrops),
        "doMobSpawning" => Format(DoMobSpawning),
        "fallDamage" => Format(FallDamage),
        "doFireSpread" => Format(DoFireSpread),
        "fireDamage" => Format(FireDamage),
        "keepInventory" => Format(KeepInventory),
        "logAdminCommands" => Format(LogAdminCommands),
        "mobGriefing" => Format(MobGriefing),
        "naturalRegeneration" => Format(NaturalRegeneration),
        "pvp" => Format(Pvp),
        "showCoordinates" => Format(ShowCoordinates),
        "showDeathMessages" => Format(ShowDeathMessages),
        "showTags" => Format(ShowTags),
        "spawnChunkRadius" => SpawnChunkRadius.ToString(CultureInfo.InvariantCulture),
        "spawnRadius" => SpawnRadius.ToString(CultureInfo.InvariantCulture),
        _ => ""
    };

    public bool TrySet(string name, string rawValue, out string canonical, out string error)
    {
        canonical = CanonicalName(name)!;
        error = "";
        if (canonical == null)
        {
            error = "Unknown gamerule: " + name;
            return false;
        }
        // canonical came from the same Definitions table, so this lookup always finds a
        // definition.
        var definition = FindDefinition(canonical)!;
        if (definition.Kind == GameRuleValueKind.Boolean)
        {
            // Accepts true/on/yes/1 and false/off/no/0 in any case, with surrounding spaces
            // trimmed; e.g. " ON " sets true.
            if (!TryParseBool(rawValue, out var value))
            {
                error = "Value for " + canonical + " must be true or false.";
                return false;
            }
            SetBool(canonical, value);
            return true;
        }
        // Negative numbers and non-integers are refused, and values above 128 are clamped, so
        // "500" stores 128.
        if (!int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || number < 0)
        {
            error = "Value for " + canonical + " must be a non-negative integer.";
            return false;
        }
        SetInt(canonical, Math.Clamp(number, 0, 128));
        return true;
    }

    public void CopyFrom(GameRuleSet? other)
    {
        // A null source leaves this set unchanged.
        if (other == null) return;
        DoDaylightCycle = other.DoDaylightCycle;
        DoEntityDrops = other.DoEntityDrops;
        DoMobSpawning = other.DoMobSpawning;
        FallDamage = other.FallDamage;
        FireDamage = other.FireDamage;
        DoFireSpread = other.DoFireSpread;
        KeepInventory = other.KeepInventory;
        LogAdminCommands = other.LogAdminCommands;
        MobGriefing = other.MobGriefing;
        NaturalRegeneration = other.NaturalRegeneration;
        Pvp = other.Pvp;
        ShowCoordinates = other.ShowCoordinates;
        ShowDeathMessages = other.ShowDeathMessages;
        ShowTags = other.ShowTags;
        SpawnChunkRadius = other.SpawnChunkRadius;
        SpawnRadius = other.SpawnRadius;
    }

    /// <summary>
    /// The field order here is the save format and must match Read exactly. DoFireSpread is not
    /// written, so Read leaves its current value in place.
    /// </summary>
    public void Write(BinaryWriter writer)
    {
        writer.Write(DoDaylightCycle);
        writer.Write(DoEntityDrops);
        writer.Write(DoMobSpawning);
        writer.Write(FallDamage);
        writer.Write(FireDamage);
        writer.Write(KeepInventory);
        writer.Write(LogAdminCommands);
        writer.Write(MobGriefing);
        writer.Write(NaturalRegeneration);
        writer.Write(Pvp);
        writer.Write(ShowCoordinates);
        writer.Write(ShowDeathMessages);
        writer.Write(ShowTags);
        writer.Write(SpawnChunkRadius);
        writer.Write(SpawnRadius);
    }

    /// <summary>
    /// Reads in the same order Write produces; the two integers are taken as stored, without the 0
    /// to 128 clamp that TrySet applies.
    /// </summary>
    public void Read(BinaryReader reader)
    {
        DoDaylightCycle = reader.ReadBoolean();
        DoEntityDrops = reader.ReadBoolean();
        DoMobSpawning = reader.ReadBoolean();
        FallDamage = reader.ReadBoolean();
        FireDamage = reader.ReadBoolean();
        KeepInventory = reader.ReadBoolean();
        LogAdminCommands = reader.ReadBoolean();
        MobGriefing = reader.ReadBoolean();
        NaturalRegeneration = reader.ReadBoolean();
        Pvp = reader.ReadBoolean();
        ShowCoordinates = reader.ReadBoolean();
        ShowDeathMessages = reader.ReadBoolean();
        ShowTags = reader.ReadBoolean();
        SpawnChunkRadius = reader.ReadInt32();
        SpawnRadius = reader.ReadInt32();
    }

    /// <summary>
    /// Only the boolean canonical names have cases here; any other string changes nothing.
    /// </summary>
    private void SetBool(string canonical, bool value)
    {
        switch (canonical)
        {
            case "doDaylightCycle": DoDaylightCycle = value; break;
            case "doEntityDrops": DoEntityDrops = value; break;
            case "doMobSpawning": DoMobSpawning = value; break;
            case "fallDamage": FallDamage = value; break;
            case "doFireSpread": DoFireSpread = value; break;
            case "fireDamage": FireDamage = value; break;
            case "keepInventory": KeepInventory = value; break;
            case "logAdminCommands": LogAdminCommands = value; break;
            case "mobGriefing": MobGriefing = value; break;
            case "naturalRegeneration": NaturalRegeneration = value; break;
            case "pvp": Pvp = value; break;
            case "showCoordinates": ShowCoordinates = value; break;
            case "showDeathMessages": ShowDeathMessages = value; break;
            case "showTags": ShowTags = value; break;
        }
    }

    /// <summary>
    /// Names other than these two are ignored.
    /// </summary>
    private void SetInt(string canonical, int value)
    {
        switch (canonical)
        {
            case "spawnChunkRadius": SpawnChunkRadius = value; break;
            case "spawnRadius": SpawnRadius = value; break;
        }
    }

    /// <summary>
    /// Trims, lowercases, and removes underscores, hyphens and spaces; e.g. " Fall-Damage " becomes
    /// "falldamage".
    /// </summary>
    private static string Normalize(string s) => s.Trim().ToLowerInvariant().Replace("_", "").Replace("-", "").Replace(" ", "");

    private static string Format(bool value) => value ? "true" : "false";

    private static bool TryParseBool(string? s, out bool value)
    {
        // A null string is treated as empty and fails to parse.
        switch ((s ?? "").Trim().ToLowerInvariant())
        {
            case "true":
            case "on":
            case "yes":
            case "1":
                value = true;
                return true;
            case "false":
            case "off":
            case "no":
            case "0":
                value = false;
                return true;
            default:
                value = false;
                return false;
        }
    }

    private static Dictionary<string, GameRuleDefinition> BuildDefinitions()
    {
        var map = new Dictionary<string, GameRuleDefinition>(StringComparer.OrdinalIgnoreCase);
        // Keys are normalized names, so every lookup must normalize its input the same way.
        foreach (var def in Definitions) map[Normalize(def.Name)] = def;
        return map;
    }

    private static Dictionary<string, string> BuildCanonicalNames()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var def in Definitions) map[Normalize(def.Name)] = def.Name;
        // These spellings normalize to the same key as "keepInventory" and map to the same
        // canonical name.
        map[Normalize("keep_Inventory")] = "keepInventory";
        map[Normalize("keep_inventory")] = "keepInventory";
        return map;
    }
}

/// <summary>
/// Describes one rule: its canonical name, whether it takes a boolean or an integer, and its help
/// text.
/// </summary>
public sealed class GameRuleDefinition
{
    public readonly string Name;
    public readonly GameRuleValueKind Kind;
    public readonly string Description;

    public GameRuleDefinition(string name, GameRuleValueKind kind, string description)
    {
        Name = name;
        Kind = kind;
        Description = description;
    }
}
