/*
 * Holds the server's chat command catalog and turns words typed by players into game values. Find
 * scans the fixed All array for a command by name. ParseMode and ParseWeather lowercase their
 * input and map words, short letters or digits to an enum value, or null when nothing matches.
 * ParseBlock first normalizes the text, then tries fixed aliases, then wool colour names, then
 * BlockType member names, and finally numeric ids, stopping at the first match.
 */
using System.Collections.Generic;

namespace Alritix;

/// <summary>Central command catalog and parsers for command arguments.</summary>
public static class Commands
{
    /// <summary>
    /// Each entry gives the command name, a second string shared across related commands (for
    /// example "worldedit" covers pos1, copy and tp, and "time" reuses "weather"), the usage line
    /// and the help text. Find returns the first entry with a matching name, so the order here only
    /// matters if a name were repeated.
    /// </summary>
    public static readonly CommandInfo[] All =
    [
        new("help", "help", "/help", "List the commands you can use"),
        new("list", "list", "/list", "List players who are online"),
        new("market", "help", "/market", "Browse public shops and sell items for server points"),
        new("say", "say", "/say <message>", "Broadcast a server announcement"),
        new("report", "help", "/report <player <name>|server> <reason>", "Submit a safety report with limited recent chat context"),
        new("faction", "help", "/faction <create|invite|accept|ally|leave|info|contracts|board>", "Manage your faction, contracts, and project board"),
        new("castle", "help", "/castle [status|upgrade <walls|gate|armory|farm|beacon>]", "Manage a captured castle"),
        new("gamerule", "gamerule", "/gamerule [rule] [value]", "View or change world game rules"),
        new("gamemode", "gamemode", "/gamemode <survival|creative|adventure|spectator>", "Set your game mode"),
        new("weather", "weather", "/weather <clear|rain|snow|fog|storm>", "Change the weather"),
        new("time", "weather", "/time <1800|18:00|6:30pm|noon|dusk|0..1>", "Set the time of day"),
        new("spawn", "worldedit", "/spawn <creature|list>", "Spawn any creature six blocks ahead for inspection; /spawn list names them all"),
        new("group", "permissions", "/group <list|create|delete|addperm|removeperm> [args]", "Manage permission groups"),
        new("user", "permissions", "/user <player> <group|addperm|removeperm> <value>", "Manage a player's group or direct permissions"),
        new("perms", "permissions", "/perms [player]", "Show a player's group and permissions"),
        new("kick", "kick", "/kick <player> [reason]", "Disconnect a player (they may rejoin)"),
        new("ban", "ban", "/ban <player> [reason]", "Ban a player from the server"),
        new("pardon", "ban", "/pardon <player>", "Lift a player's ban"),
        new("timeout", "timeout", "/timeout <player> <minutes> [reason]", "Temporarily ban a player for N minutes"),
        new("silence", "silence", "/silence <player> [minutes] [reason]", "Mute a player's chat (minutes, or until lifted)"),
        new("unsilence", "silence", "/unsilence <player>", "Un-mute a silenced player"),
        new("reload", "reload", "/reload", "Reload server.cfg, permissions.cfg, plugins, and authored structures"),
        new("pos1", "worldedit", "//pos1", "Set selection corner 1 to the block you're looking at"),
        new("pos2", "worldedit", "//pos2", "Set selection corner 2 to the block you're looking at"),
        new("hologram", "worldedit", "/hologram <text|delete>", "Place or delete floating text at position 1"),
        new("copy", "worldedit", "//copy", "Copy the selection to your clipboard"),
        new("cut", "worldedit", "//cut", "Copy the selection, then clear it to air"),
        new("paste", "worldedit", "//paste", "Paste the clipboard at the block you're looking at"),
        new("structure", "worldedit", "//structure <save <name> [rarity]|list|reload>", "Save builds as structures used in new world generation"),
        new("delete", "worldedit", "//delete", "Clear every block in the selection to air"),
        new("set", "worldedit", "//set <block>", "Fill the selection with a block (e.g. stone, glass, air)"),
        new("portal", "worldedit", "//portal <server>", "Make the selection a portal to another server"),
        new("setworldspawn", "worldedit", "/setworldspawn [x y z]", "Set the world spawn (defaults to where you're standing)"),
        new("tp", "worldedit", "/tp <x> <y> <z>", "Teleport to a location"),
        new("loadchunk", "worldedit", "/loadchunk [cx cz]", "Generate the chunk you're looking at (or by chunk coords)"),
        new("savemap", "worldedit", "/savemap [file]", "Save the current world to disk (persist a hub/minigame map)"),
        new("worldweaver", "worldedit", "/worldweaver <status|tile <x> <z>>", "Inspect contributors or enqueue a Diffusion tile"),
    ];

    /// <summary>
    /// Uses a linear scan with ordinal, case-sensitive string equality, so "Help" finds nothing and
    /// callers must pass the lowercase name. A null or unknown name matches no entry and yields
    /// null.
    /// </summary>
    public static CommandInfo? Find(string name)
    {
        foreach (CommandInfo c in All)
            if (c.Name == name)
                return c;
        return null;
    }

    /// <summary>
    /// Lowercasing lets "Creative" and "C" match. Spectator's short form is "sp" because "s"
    /// already means survival. A null argument throws on ToLowerInvariant.
    /// </summary>
    public static GameMode? ParseMode(string a) => a.ToLowerInvariant() switch
    {
        "survival" or "0" or "s" => GameMode.Survival,
        "creative" or "1" or "c" => GameMode.Creative,
        "adventure" or "2" or "a" => GameMode.Adventure,
        "spectator" or "sp" or "3" => GameMode.Spectator,
        _ => null,
    };

    /// <summary>Folds case, underscores, hyphens, and spaces into one command-friendly key.</summary>
    private static string NormalizeBlockName(string s) =>
        s.Trim().ToLowerInvariant().Replace("_", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty);

    /// <summary>
    /// A colour's position in this array is the offset added to BlockType.WoolWhite, so "red" at index
    /// 14 gives Wool0 + 14. Reordering the array changes which block each colour produces.
    /// </summary>
    private static readonly string[] WoolColors =
    [
        "white", "orange", "magenta", "lightblue", "yellow", "lime", "pink", "gray",
        "lightgray", "cyan", "purple", "blue", "brown", "green", "red", "black",
    ];

    /// <summary>Resolves an exact block name, convenient alias, or numeric block ID.</summary>
    public static bool ParseBlock(string a, out BlockType type)
    {
        // The out value is set before any return, so it is Air on failure as well. Callers must
        // check the returned bool, because Air is also a valid success result.
        type = BlockType.Air;
        if (string.IsNullOrWhiteSpace(a)) return false;
        // For example, "Stone_Bricks" or "stone bricks" both become "stonebricks" and then hit the
        // alias below.
        string s = NormalizeBlockName(a);
        // Aliases are checked before enum names, so these spellings always win. For example,
        // "portal" gives NetherPortal and "cobblestone" gives Stone.
        switch (s)
        {
            case "air" or "none" or "empty":
                type = BlockType.Air;
                return true;
            case "rock" or "cobble" or "cobblestone":
                type = BlockType.Stone;
                return true;
            case "mossy" or "mossycobble":
                type = BlockType.MossyCobblestone;
                return true;
            case "bricks" or "stonebricks" or "stonebrick":
                type = BlockType.StoneBricks;
                return true;
            case "portal" or "netherportal":
                type = BlockType.NetherPortal;
                return true;
            case "log":
                type = BlockType.Wood;
                return true;
            case "plank" or "planks":
                type = BlockType.FineWood;
                return true;
            case "leaf":
                type = BlockType.Leaves;
                return true;
        }
        // Length > 4 rejects a bare "wool". For "lightbluewool", s[..^4] leaves "lightblue", which
        // is index 3, so the result is Wool0 + 3. "woolred" works the same way and gives "red".
        if (s.Length > 4 && (s.StartsWith("wool") || s.EndsWith("wool")))
        {
            string color = s.StartsWith("wool") ? s[4..] : s[..^4];
            if (color == "grey") color = "gray";
            else if (color == "lightgrey") color = "lightgray";
            int index = System.Array.IndexOf(WoolColors, color);
            // An unknown colour such as the "0" left over from "wool0" is not an error here. It
            // falls through to the enum-name lookup, which resolves "wool0" to Wool0.
            if (index >= 0)
            {
                type = BlockType.WoolWhite + (ushort)index;
                return true;
            }
        }
        // TryParse ignores case and also accepts numeric text. IsDefined rejects any value it
        // produces that names no BlockType member.
        if (System.Enum.TryParse(s, true, out BlockType named) && System.Enum.IsDefined(typeof(BlockType), named))
        {
            type = named;
            return true;
        }
        // Accepts plain ids from 0 to 255 only when they are defined members. Negative numbers and
        // values over 255 fail the byte parse.
        if (byte.TryParse(s, out byte id) && System.Enum.IsDefined(typeof(BlockType), (BlockType)id))
        {
            type = (BlockType)id;
            return true;
        }
        // Reached when no stage matched, with type left as Air.
        return false;
    }

    /// <summary>
    /// Here "s" means snow, while ParseMode reads it as survival. "none" selects clear weather. A
    /// null argument throws on ToLowerInvariant.
    /// </summary>
    public static WeatherKind? ParseWeather(string a) => a.ToLowerInvariant() switch
    {
        "clear" or "sun" or "none" or "0" => WeatherKind.Clear,
        "rain" or "1" or "r" => WeatherKind.Rain,
        "snow" or "2" or "s" => WeatherKind.Snow,
        "fog" or "3" or "f" => WeatherKind.Fog,
        "storm" or "thunder" or "thunderstorm" or "4" or "t" => WeatherKind.Thunderstorm,
        _ => null,
    };
}
