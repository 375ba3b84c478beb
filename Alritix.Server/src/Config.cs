/*
 * Builds a Config from a key=value text file. When the file is missing it first writes a commented
 * default file, then reads that file back. Load reads the lines in order: gamerule.* keys go to
 * GameRules, text and flag keys go through a first switch, and everything else goes through a
 * float parse and a second, clamping switch. After the loop it reconciles the mobs, timechange and
 * mobBlockBreak keys with their game rules, then lets environment variables override the
 * authorization settings. The helper parsers turn times of day, x,y,z triples and portal boxes
 * into values; AddPortal appends to the file, and CopyFrom overwrites a live instance from a
 * freshly loaded one.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Alritix;
using System.Numerics;
using System.Text.Json.Serialization;
using System.Net.Http.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Runtime.Loader;
using LLama;
using LLama.Common;
using LLama.Native;
using System.Globalization;

namespace Alritix;

/// <summary>
/// Holds every server setting as a public mutable field, initialised to the value used when a key
/// is absent or fails to parse. MobCaps, GameRules and Portals are readonly references, so a reload
/// changes their contents and never replaces the objects.
/// </summary>
public class Config
{
    public float ChunkFormDelaySeconds = 15f;
    /// <summary>
    /// Measured in in-game days, so the real duration depends on DayLengthSeconds: 0.05 days × 1200
    /// s/day is 60 real seconds.
    /// </summary>
    public float SiegeDays = 0.05f;
    public float DayLengthSeconds = 1200f;
    public int MaxPlayers = 20;
    // Legacy optional Minecraft Java status port. Disabled by default so this dedicated UDP
    // service never listens for TCP.
    public int MinecraftStatusPort = 0;
    // Text shown to legacy Minecraft clients when their optional status checker connects.
    public string ServerDescription = "Alritix server";
    // Optional JSON document merged into that legacy status presentation.
    public string StatusPresentationFile = "status.json";
    // Use an independently deployed central authorization/control API.
    public bool RequireAuthorization = false;
    // Require an EOS product-user-id allowlist.
    public bool AllowlistOnly = false;
    /// <summary>
    /// Both the file value and the AUTHORIZATION_URL override have trailing slashes stripped, so
    /// callers can append a path starting with '/'.
    /// </summary>
    public string AuthorizationUrl = "https://id.accounts.example";
    /// <summary>
    /// ServerId and ServerKey stay blank unless the file or the SERVER_ID / SERVER_KEY environment
    /// variables set them.
    /// </summary>
    public string ServerId = "";
    public string ServerKey = "";
    /// <summary>
    /// Has no config-file key; only the SERVER_INSTANCE_ID environment variable changes it.
    /// </summary>
    public string ServerInstanceId = "backend";
    /// <summary>
    /// Drives Persistent, ClaimsActive and FreeRoam, and decides whether Mobs defaults to on when
    /// the file has no mobs line.
    /// </summary>
    public ServerRole Role = ServerRole.Survival;
    public string Minigame = "";
    /// <summary>
    /// Load enforces floors on the round settings: minPlayers at least 1, countdown and restart at
    /// least 1 s, hideSeconds at least 5 and roundSeconds at least 30.
    /// </summary>
    public int MinPlayers = 2;
    public float RoundCountdownSeconds = 10f;
    public float RoundRestartSeconds = 8f;
    public float HideSeconds = 20f;
    public float RoundSeconds = 180f;
    /// <summary>
    /// Only a whole integer is accepted; "seed=1.5" falls through to the numeric switch, which has
    /// no seed case, so the default is kept.
    /// </summary>
    public int Seed = 1337;
    /// <summary>
    /// Any generator value other than "diffusion" (case-insensitive) selects Classic, including
    /// blanks and typos.
    /// </summary>
    public TerrainGeneratorKind Generator = TerrainGeneratorKind.Classic;
    /// <summary>
    /// Only positive integers are accepted; worldScale=0 or a non-number keeps 8.
    /// </summary>
    public int WorldScale = WorldweaverCodec.CurrentDiffusionWorldScale;
    /// <summary>
    /// Clamped on load to 0..256; the same switch clamps the quorum to 1..8, the maximum radius to
    /// at least 0 and the queued tiles to 1..64.
    /// </summary>
    public int WorldweaverPreloadChunksAcross = 64;
    public int WorldweaverQuorum = 2;
    public bool WorldweaverContinuous = false;
    public int WorldweaverMaximumRadiusBlocks = 0;
    public int WorldweaverQueuedTiles = 4;
    public string MapFile = ""; // blank = generate from seed
    /// <summary>
    /// After Load finishes, this always mirrors GameRules.DoMobSpawning rather than the raw mobs
    /// line.
    /// </summary>
    public bool Mobs = true;
    public bool CarityEnabled = true;
    public bool EvilCarityEnabled = true;
    public bool MobBlockBreak = true;
    /// <summary>
    /// Each cap read from the file is truncated to an integer and clamped to 0..10000 by ClampCap.
    /// </summary>
    public readonly MobCaps MobCaps = new();
    public bool LeafDecay = true;
    public readonly GameRuleSet GameRules = new();
    public bool ChunkClaims = false;
    public bool Factions = false;
    public bool Weather = true;
    public bool DayCycle = true;
    /// <summary>
    /// HasStartTime becomes true only when a time line parses; StartTimeOfDay is then a day
    /// fraction in 0..1.
    /// </summary>
    public bool HasStartTime = false;
    public float StartTimeOfDay = 0.22f;
    /// <summary>
    /// HasSpawn is set only by a spawn line holding exactly three numbers; otherwise SpawnX/Y/Z
    /// stay zero.
    /// </summary>
    public bool HasSpawn = false;
    public float SpawnX, SpawnY, SpawnZ;
    /// <summary>
    /// Filled by every valid portal line in file order, and extended at run time by AddPortal.
    /// </summary>
    public readonly List<Portal> Portals = new();

    // The overworld keeps its terrain + base and is persisted; servers
    // running a prebuilt map or another role do not persist.
    public bool Persistent => Role == ServerRole.Survival;
    // Claims/sieges/chunk-formation HUD only on the survival world.
    public bool ClaimsActive => Role == ServerRole.Survival && ChunkClaims;
    // Free build + land with no territory/expansion/siege rules.
    public bool FreeRoam => Role == ServerRole.Survival && !ChunkClaims
                            && string.IsNullOrEmpty(MapFile);

    /// <summary>
    /// Never throws. Any exception is logged, and the partly filled config is returned; if the
    /// failure happens before the loop ends, the reconciliation and environment overrides are
    /// skipped.
    /// </summary>
    public static Config Load(string path)
    {
        var c = new Config();
        // These flags record which of the old keys and the matching game rules appeared, so an
        // explicit gamerule line wins over mobs, timechange or mobBlockBreak whichever comes first
        // in the file.
        var mobsSpecified = false;
        var doMobSpawningSpecified = false;
        var doDaylightCycleSpecified = false;
        var mobGriefingSpecified = false;
        try
        {
            // Writes the default file and then falls through, so the first start parses the
            // freshly written defaults like any other file.
            if (!File.Exists(path))
            {
                File.WriteAllText(path,
                    "# Alritix server config\n" +
                    "# Server role: survival | hub | minigame.\n" +
                    "# hub/minigame load a prebuilt 'map' and skip territory/sieges.\n" +
                    "role=survival\n" +
                    "# Plugin backend identifier (for example: spleef or skyblock).\n" +
                    "minigame=\n" +
                    "# Procedural world seed (survival role).\n" +
                    "seed=1337\n" +
                    "# Immutable terrain generator for new survival terrain: classic | diffusion.\n" +
                    "generator=classic\n" +
                    "# Diffusion world blocks per native field sample. Must be a positive integer.\n" +
                    "worldScale=8\n" +
                    "# Full chunks to pre-generate across a centered square before players may join.\n" +
                    "# Used only with generator=diffusion. 0 disables startup pre-generation.\n" +
                    "worldweaverPreloadChunksAcross=64\n" +
                    "# Matching independent Diffusion contributors required per tile.\n" +
                    "# Keep 2 in production; 1 is only for isolated/local testing.\n" +
                    "worldweaverQuorum=2\n" +
                    "# Keep agents preparing compact Diffusion tiles in an outward spiral.\n" +
                    "worldweaverContinuous=off\n" +
                    "# Background preparation radius in world blocks; 0 means no configured limit.\n" +
                    "worldweaverMaximumRadiusBlocks=0\n" +
                    "# Maintain this many unapproved background tile jobs.\n" +
                    "worldweaverQueuedTiles=4\n" +
                    "# Prebuilt map file to load (hub/minigame). Blank = generate from seed.\n" +
                    "map=\n" +
                    "# Spawn mobs? on|off. Defaults: on for survival, off otherwise.\n" +
                    "mobs=on\n" +
                    "# Built-in Carity companion on survival servers.\n" +
                    "carity=on\n" +
                    "# Enable the optional Evil Carity rival (summoned with /evilcarity spawn).\n" +
                    "evilCarity=on\n" +
                    "# Allow explosive mobs to destroy blocks? on|off. Defaults to on.\n" +
                    "mobBlockBreak=on\n" +
                    "# Let unsupported leaves decay and floating tree logs fall? on|off.\n" +
                    "leafDecay=on\n" +
                    "# Minecraft-style game rules. These can also be changed live with /gamerule.\n" +
                    "# gamerule.doDaylightCycle=true\n" +
                    "# gamerule.doEntityDrops=true\n" +
                    "# gamerule.doMobSpawning=true\n" +
                    "# gamerule.fallDamage=true\n" +
                    "# gamerule.fireDamage=true\n" +
                    "# gamerule.doFireSpread=true\n" +
                    "# gamerule.keepInventory=false\n" +
                    "# gamerule.logAdminCommands=true\n" +
                    "# gamerule.mobGriefing=true\n" +
                    "# gamerule.naturalRegeneration=true\n" +
                    "# gamerule.pvp=true\n" +
                    "# gamerule.showCoordinates=true\n" +
                    "# gamerule.showDeathMessages=true\n" +
                    "# gamerule.showTags=true\n" +
                    "# gamerule.spawnChunkRadius=2\n" +
                    "# gamerule.spawnRadius=0\n" +
                    "# Mob spawn population caps. Edit any to tune how crowded the world feels.\n" +
                    "# mobCapMaxPerChunk=8\n" +
                    "# mobCapMaxNatural=272\n" +
                    "# mobCapMaxPassive=176\n" +
                    "# mobCapMaxAmbient=112\n" +
                    "# mobCapMaxLegacyPassive=64\n" +
                    "# mobCapMaxHostile=96\n" +
                    "# mobCapMaxPerSpecies=18\n" +
                    "# mobCapMaxSecondWave=14\n" +
                    "# mobCapMaxRegional=22\n" +
                    "# Chunk claiming on|off. off removes territory: free building, no edge\n" +
                    "# expansion, no sieges, and the chunk banner is hidden. With no 'map'\n" +
                    "# set, the world then streams/generates freely around you.\n" +
                    "chunkclaims=off\n" +
                    "# Factions on|off. off disables shared claims, alliances, contracts,\n" +
                    "# faction labels, commands, and shared cartography.\n" +
                    "factions=off\n" +
                    "# Weather on|off. off keeps the sky clear (no rain/snow/storms).\n" +
                    "# weather=off\n" +
                    "# Day/night clock on|off. off (timechange=off) freezes the time of day.\n" +
                    "# timechange=off\n" +
                    "# Fixed time of day: dawn|morning|noon|afternoon|dusk|night|midnight, a clock\n" +
                    "# time (18:00, 6:30pm, 1800, 600), or a 0..1 day fraction.\n" +
                    "# With timechange=off it stays here; otherwise it's just the starting time.\n" +
                    "# time=noon\n" +
                    "# Fixed spawn for hub/minigame, 'x,y,z'. Blank = center of the map.\n" +
                    "# spawn=0,40,0\n" +
                    "# Portals (repeatable): step into the box to transfer to a backend.\n" +
                    "# portal=<server>:<x1,y1,z1>:<x2,y2,z2>  (box corners, any order)\n" +
                    "# portal=survival:50,30,50:60,45,60\n" +
                    "# Real seconds a player must wait between forming new edge chunks.\n" +
                    "chunkFormDelaySeconds=15\n" +
                    "# In-game days a player must hold an enemy chunk to capture it.\n" +
                    "# 0.05 days × 1200 s/day ≈ 60 s to capture.\n" +
                    "siegeDays=0.05\n" +
                    "# Real seconds per in-game day (the full day→night→day cycle).\n" +
                    "dayLengthSeconds=1200\n" +
                    "# Player population cap shown in the multiplayer server browser.\n" +
                    "maxPlayers=20\n" +
                    "# Optional Minecraft Java status endpoint (TCP); 0 disables. Restart after changing.\n" +
                    "minecraftStatusPort=0\n" +
                    "serverDescription=Alritix server\n" +
                    "# Optional rich presentation, relative to this config; edits reload within 5 seconds.\n" +
                    "statusPresentationFile=status.json\n" +
                    "minPlayers=2\n" +
                    "roundCountdownSeconds=10\n" +
                    "roundRestartSeconds=8\n" +
                    "hideSeconds=20\n" +
                    "roundSeconds=180\n" +
                    "# Private games: set allowlistOnly=on and list permitted EOS product user IDs in allowlist.txt.\n" +
                    "allowlistOnly=off\n" +
                    "# Optional legacy registration for central reporting and Worldweaver agents.\n" +
                    "requireAuthorization=off\n" +
                    "authorizationUrl=https://id.accounts.example\n" +
                    "serverId=\n" +
                    "serverKey=\n");
                Console.WriteLine($"Wrote default config: {path}");
            }
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                // Whole-line comments only: a '#' after a value stays part of the value, so
                // "seed=5 # x" fails the integer parse and is ignored.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Splits at the first '=', so a value may itself contain '='. Keys are matched
                // case-sensitively below, so "Seed=5" is ignored.
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim();
                string val = line.Substring(eq + 1).Trim();
                // The prefix is matched case-insensitively. The rule name is handed to
                // GameRules.TrySet, and the name it reports back decides which specified flag to
                // raise.
                if (key.StartsWith("gamerule.", StringComparison.OrdinalIgnoreCase))
                {
                    var normalized = key.Substring("gamerule.".Length);
                    if (c.GameRules.TrySet(normalized, val, out var applied, out _))
                    {
                        if (applied == "doMobSpawning") doMobSpawningSpecified = true;
                        else if (applied == "doDaylightCycle") doDaylightCycleSpecified = true;
                        else if (applied == "mobGriefing") mobGriefingSpecified = true;
                    }
                    // Skips the generic switches even when TrySet rejects the rule, so an unknown
                    // or invalid game rule line is simply dropped.
                    continue;
                }
                // A case whose when-guard fails drops through to the float parse and the second
                // switch. That switch has no case for these keys, so a bad value keeps the
                // default; for example, worldScale=0 leaves 8.
                switch (key)
                {
                    case "role": c.Role = ParseRole(val); continue;
                    // Lower-cased so the backend identifier compares without regard to case.
                    case "minigame": c.Minigame = val.Trim().ToLowerInvariant(); continue;
                    case "map": c.MapFile = val; continue;
                    case "generator":
                        c.Generator = val.Equals("diffusion", StringComparison.OrdinalIgnoreCase)
                            ? TerrainGeneratorKind.Diffusion
                            : TerrainGeneratorKind.Classic;
                        continue;
                    case "worldScale" when int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var scale) && scale > 0:
                        c.WorldScale = scale;
                        continue;
                    case "worldweaverContinuous":
                        c.WorldweaverContinuous = ParseBool(val, c.WorldweaverContinuous);
                        continue;
                    case "allowlistOnly":
                        c.AllowlistOnly = ParseBool(val, c.AllowlistOnly); continue;
                    case "requireAuthorization":
                        c.RequireAuthorization = ParseBool(val, c.RequireAuthorization); continue;
                    case "authorizationUrl": c.AuthorizationUrl = val.TrimEnd('/'); continue;
                    case "serverDescription": c.ServerDescription = val; continue;
                    case "statusPresentationFile": c.StatusPresentationFile = val; continue;
                    // The port must be an integer from 0 to 65535; 0 disables the port, and
                    // anything else keeps the previous value.
                    case "minecraftStatusPort" when int.TryParse(val, out var statusPort) && statusPort >= 0 && statusPort <= 65535:
                        c.MinecraftStatusPort = statusPort; continue;
                    case "serverId": c.ServerId = val; continue;
                    case "serverKey": c.ServerKey = val; continue;
                    // Also copies into DoMobSpawning unless a gamerule.doMobSpawning line came
                    // earlier. mobsSpecified stops the role-based default below from overwriting
                    // this choice.
                    case "mobs": c.Mobs = ParseBool(val, c.Mobs); if (!doMobSpawningSpecified)
                        {
                            c.GameRules.DoMobSpawning = c.Mobs;
                        }; mobsSpecified = true; continue;
                    case "carity":
                        c.CarityEnabled = ParseBool(val, c.CarityEnabled); continue;
                    case "evilCarity":
                        c.EvilCarityEnabled = ParseBool(val, c.EvilCarityEnabled); continue;
                    case "mobBlockBreak":
                        // Feeds the mobGriefing rule the same way, unless gamerule.mobGriefing was
                        // already given.
                        c.MobBlockBreak = ParseBool(val, c.MobBlockBreak); if (!mobGriefingSpecified)
                        {
                            c.GameRules.MobGriefing = c.MobBlockBreak;
                        }; continue;
                    case "leafDecay": c.LeafDecay = ParseBool(val, c.LeafDecay); continue;
                    case "chunkclaims": c.ChunkClaims = ParseBool(val, c.ChunkClaims); continue;
                    case "factions":
                        c.Factions = ParseBool(val, c.Factions); continue;
                    case "weather": c.Weather = ParseBool(val, c.Weather); continue;
                    // timechange maps to DayCycle and, unless gamerule.doDaylightCycle came
                    // earlier, to that rule as well.
                    case "timechange": c.DayCycle = ParseBool(val, c.DayCycle); if (!doDaylightCycleSpecified)
                        {
                            c.GameRules.DoDaylightCycle = c.DayCycle;
                        }; continue;
                    case "time":
                        // An unparseable time leaves both the default fraction and HasStartTime
                        // false, so the server uses its normal starting time.
                        if (TryParseTimeOfDay(val, out var t)) { c.StartTimeOfDay = t; c.HasStartTime = true; }
                        continue;
                    case "seed" when int.TryParse(val, System.Globalization.NumberStyles.Integer,
                                         System.Globalization.CultureInfo.InvariantCulture, out int sd):
                        c.Seed = sd; continue;
                    case "spawn" when TryParseVec3(val, out var sx, out var sy, out var sz):
                        c.SpawnX = sx; c.SpawnY = sy; c.SpawnZ = sz; c.HasSpawn = true; continue;
                    // Portal lines repeat; each valid one is appended, and TryParsePortal
                    // guarantees pt is non-null when it returns true.
                    case "portal" when TryParsePortal(val, out var pt):
                        c.Portals.Add(pt!); continue;
                }
                // Remaining numeric settings, culture-invariant so "0.05" parses the same under any locale.
                if (!float.TryParse(val, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float fv)) continue;
                // Integer settings are truncated toward zero from the float, so maxPlayers=20.9
                // becomes 20 and worldweaverQuorum=-3 is clamped up to 1.
                switch (key)
                {
                    case "chunkFormDelaySeconds": c.ChunkFormDelaySeconds = fv; break;
                    case "siegeDays": c.SiegeDays = fv; break;
                    case "dayLengthSeconds": c.DayLengthSeconds = fv; break;
                    case "maxPlayers": c.MaxPlayers = (int)fv; break;
                    case "worldweaverPreloadChunksAcross": c.WorldweaverPreloadChunksAcross = Math.Clamp((int)fv, 0, 256); break;
                    case "worldweaverQuorum": c.WorldweaverQuorum = Math.Clamp((int)fv, 1, 8); break;
                    case "worldweaverMaximumRadiusBlocks": c.WorldweaverMaximumRadiusBlocks = Math.Max(0, (int)fv); break;
                    case "worldweaverQueuedTiles": c.WorldweaverQueuedTiles = Math.Clamp((int)fv, 1, 64); break;
                    case "minPlayers": c.MinPlayers = Math.Max(1, (int)fv); break;
                    case "roundCountdownSeconds": c.RoundCountdownSeconds = Math.Max(1f, fv); break;
                    case "roundRestartSeconds": c.RoundRestartSeconds = Math.Max(1f, fv); break;
                    case "hideSeconds": c.HideSeconds = Math.Max(5f, fv); break;
                    case "roundSeconds": c.RoundSeconds = Math.Max(30f, fv); break;
                    case "mobCapMaxPerChunk": c.MobCaps.MaxPerChunk = ClampCap((int)fv); break;
                    case "mobCapMaxNatural": c.MobCaps.MaxNaturalMobs = ClampCap((int)fv); break;
                    case "mobCapMaxPassive": c.MobCaps.MaxPassiveAnimals = ClampCap((int)fv); break;
                    case "mobCapMaxAmbient": c.MobCaps.MaxAmbientWildlife = ClampCap((int)fv); break;
                    case "mobCapMaxLegacyPassive": c.MobCaps.MaxLegacyPassiveAnimals = ClampCap((int)fv); break;
                    case "mobCapMaxHostile": c.MobCaps.MaxHostileMobs = ClampCap((int)fv); break;
                    case "mobCapMaxPerSpecies": c.MobCaps.MaxAmbientPerSpecies = ClampCap((int)fv); break;
                    case "mobCapMaxSecondWave": c.MobCaps.SecondWaveMobCap = ClampCap((int)fv); break;
                    case "mobCapMaxRegional": c.MobCaps.RegionalMobCap = ClampCap((int)fv); break;
                }
            }
            // Runs after the whole file is read, so a missing mobs line gives on for survival and
            // off for hub or minigame, whatever the role line's position.
            if (!mobsSpecified)
            {
                c.Mobs = c.Role == ServerRole.Survival;
            }
            // Seeds DoMobSpawning from that role default only when neither key was given, so an
            // explicit gamerule keeps its value.
            if (!mobsSpecified && !doMobSpawningSpecified)
            {
                c.GameRules.DoMobSpawning = c.Mobs;
            }
            // Game rules are authoritative from here on. For example, mobs=off together with
            // gamerule.doMobSpawning=true ends with Mobs true.
            c.Mobs = c.GameRules.DoMobSpawning;
            c.DayCycle = c.GameRules.DoDaylightCycle;
            c.MobBlockBreak = c.GameRules.MobGriefing;
            // The environment is applied after the file, so a non-blank variable overrides the
            // file value; whitespace-only variables are ignored.
            string? requireAuthEnv = Environment.GetEnvironmentVariable("REQUIRE_AUTHORIZATION");
            if (!string.IsNullOrWhiteSpace(requireAuthEnv))
            {
                // An unrecognised value such as "maybe" keeps the file's setting, because
                // ParseBool falls back to it.
                c.RequireAuthorization = ParseBool(requireAuthEnv, c.RequireAuthorization);
            }
            string? authUrlEnv = Environment.GetEnvironmentVariable("AUTHORIZATION_URL");
            if (!string.IsNullOrWhiteSpace(authUrlEnv))
            {
                c.AuthorizationUrl = authUrlEnv.Trim().TrimEnd('/');
            }
            string? serverIdEnv = Environment.GetEnvironmentVariable("SERVER_ID");
            if (!string.IsNullOrWhiteSpace(serverIdEnv))
            {
                c.ServerId = serverIdEnv.Trim();
            }
            string? serverKeyEnv = Environment.GetEnvironmentVariable("SERVER_KEY");
            if (!string.IsNullOrWhiteSpace(serverKeyEnv))
            {
                c.ServerKey = serverKeyEnv.Trim();
            }
            string? instanceIdEnv = Environment.GetEnvironmentVariable("SERVER_INSTANCE_ID");
            if (!string.IsNullOrWhiteSpace(instanceIdEnv))
            {
                c.ServerInstanceId = instanceIdEnv.Trim();
            }
        }
        catch (Exception e) { Console.WriteLine($"Config load error: {e.Message}"); }
        // Reached both on success and after a logged error.
        return c;
    }

    /// <summary>Append a portal line to the config file and the live list, so it survives a
    /// restart.</summary>
    public bool AddPortal(string path, Portal p)
    {
        Portals.Add(p);
        try
        {
            // Coordinates are cast to int with invariant formatting, so a corner at 50.7 is saved
            // as 50 and the box read back after a restart can be slightly smaller than the live
            // one.
            string line = string.Format(CultureInfo.InvariantCulture, "portal={0}:{1},{2},{3}:{4},{5},{6}",
                p.Target, (int)p.MinX, (int)p.MinY, (int)p.MinZ, (int)p.MaxX, (int)p.MaxY, (int)p.MaxZ);
            // Wraps the line in newlines so it starts on its own line even when the file lacks a
            // trailing newline; blank lines are skipped on load.
            File.AppendAllText(path, System.Environment.NewLine + line + System.Environment.NewLine);
            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine($"Config save error: {e.Message}");
            return false;
        }
    }

    /// <summary>Apply another config onto this one in place. Portals are replaced.</summary>
    public void CopyFrom(Config other)
    {
        ChunkFormDelaySeconds = other.ChunkFormDelaySeconds;
        SiegeDays = other.SiegeDays;
        DayLengthSeconds = other.DayLengthSeconds;
        MaxPlayers = other.MaxPlayers;
        MinecraftStatusPort = other.MinecraftStatusPort;
        ServerDescription = other.ServerDescription;
        StatusPresentationFile = other.StatusPresentationFile;
        RequireAuthorization = other.RequireAuthorization;
        AllowlistOnly = other.AllowlistOnly;
        AuthorizationUrl = other.AuthorizationUrl;
        ServerId = other.ServerId;
        ServerKey = other.ServerKey;
        ServerInstanceId = other.ServerInstanceId;
        Role = other.Role;
        Minigame = other.Minigame;
        MinPlayers = other.MinPlayers;
        RoundCountdownSeconds = other.RoundCountdownSeconds;
        RoundRestartSeconds = other.RoundRestartSeconds;
        HideSeconds = other.HideSeconds;
        RoundSeconds = other.RoundSeconds;
        Seed = other.Seed;
        Generator = other.Generator;
        WorldScale = other.WorldScale;
        WorldweaverPreloadChunksAcross = other.WorldweaverPreloadChunksAcross;
        WorldweaverQuorum = other.WorldweaverQuorum;
        WorldweaverContinuous = other.WorldweaverContinuous;
        WorldweaverMaximumRadiusBlocks = other.WorldweaverMaximumRadiusBlocks;
        WorldweaverQueuedTiles = other.WorldweaverQueuedTiles;
        MapFile = other.MapFile;
        Mobs = other.Mobs;
        CarityEnabled = other.CarityEnabled;
        EvilCarityEnabled = other.EvilCarityEnabled;
        MobBlockBreak = other.MobBlockBreak;
        LeafDecay = other.LeafDecay;
        MobCaps.MaxPerChunk = other.MobCaps.MaxPerChunk;
        MobCaps.MaxNaturalMobs = other.MobCaps.MaxNaturalMobs;
        MobCaps.MaxPassiveAnimals = other.MobCaps.MaxPassiveAnimals;
        MobCaps.MaxAmbientWildlife = other.MobCaps.MaxAmbientWildlife;
        MobCaps.MaxLegacyPassiveAnimals = other.MobCaps.MaxLegacyPassiveAnimals;
        MobCaps.MaxHostileMobs = other.MobCaps.MaxHostileMobs;
        MobCaps.MaxAmbientPerSpecies = other.MobCaps.MaxAmbientPerSpecies;
        MobCaps.SecondWaveMobCap = other.MobCaps.SecondWaveMobCap;
        MobCaps.RegionalMobCap = other.MobCaps.RegionalMobCap;
        ChunkClaims = other.ChunkClaims;
        Factions = other.Factions;
        Weather = other.Weather;
        DayCycle = other.DayCycle;
        HasStartTime = other.HasStartTime;
        StartTimeOfDay = other.StartTimeOfDay;
        HasSpawn = other.HasSpawn;
        SpawnX = other.SpawnX; SpawnY = other.SpawnY; SpawnZ = other.SpawnZ;
        GameRules.CopyFrom(other.GameRules);
        Portals.Clear();
        // Builds new Portal objects so the two configs never share portal instances.
        foreach (var p in other.Portals)
        {
            Portals.Add(new Portal
            {
                Target = p.Target,
                MinX = p.MinX,
                MinY = p.MinY,
                MinZ = p.MinZ,
                MaxX = p.MaxX,
                MaxY = p.MaxY,
                MaxZ = p.MaxZ
            });
        }
    }

    /// <summary>
    /// Matching is case-insensitive and trimmed; unknown or blank values fall back to Survival, the
    /// same as "survival" or "alritix".
    /// </summary>
    private static ServerRole ParseRole(string v)
    {
        return v.Trim().ToLowerInvariant() switch
        {
            "hub" or "lobby" => ServerRole.Hub,
            "minigame" or "mini" => ServerRole.Minigame,
            "survival" or "alritix" => ServerRole.Survival,
            _ => ServerRole.Survival
        };
    }

    /// <summary>
    /// Accepts on/true/yes/1 and off/false/no/0 in any case. Other text returns the fallback, which
    /// callers pass as the current value, so a typo leaves the setting unchanged.
    /// </summary>
    private static bool ParseBool(string v, bool fallback)
    {
        return v.Trim().ToLowerInvariant() switch
        {
            "on" or "true" or "yes" or "1" => true,
            "off" or "false" or "no" or "0" => false,
            _ => fallback
        };
    }

    private static int ClampCap(int v) => Math.Clamp(v, 0, 10000);

    /// <summary>Parse a time of day into 0..1 (noon 0.22, dawn 0.97, dusk 0.5, midnight 0.75). Accepts
    /// named shorthands, HHMM (1800), colon (18:00) and 12-hour clock (6:30pm) forms, or a raw 0..1
    /// fraction. Floats are parsed as invariant so a "." decimal works under any locale.</summary>
    public static bool TryParseTimeOfDay(string v, out float frac)
    {
        switch (v.Trim().ToLowerInvariant())
        {
            case "dawn" or "sunrise": frac = 0.97f; return true;
            case "morning": frac = 0.08f; return true;
            case "noon" or "day" or "midday": frac = 0.22f; return true;
            case "afternoon": frac = 0.40f; return true;
            case "dusk" or "evening" or "sunset": frac = 0.50f; return true;
            case "night":    frac = 0.70f; return true;
            case "midnight": frac = 0.75f; return true;
        }
        // Checked before clock parsing, so "1" means the fraction 1.0, not one o'clock. Numbers
        // above 1, such as "12" or "1800", fail the range test and go on to TryParseClock.
        if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) && f >= 0f && f <= 1f)
        {
            frac = f; return true;
        }
        if (TryParseClock(v, out float hours))
        {
            // 12:00 maps to 0.225; each hour moves 1/24 of the day, wrapped into 0..1.
            float shifted = 0.225f + (hours - 12f) / 24f;
            // Wraps into 0..1. For example, 6:00 gives 0.225 − 0.25 = −0.025, which wraps to
            // 0.975, and 18:00 gives 0.475; both 0:00 and 24:00 give 0.725.
            frac = shifted - MathF.Floor(shifted);
            return true;
        }
        frac = 0f; return false;
    }

    /// <summary>Parse a clock time into hours 0..24: "18:00", "6:30PM", "1800", "600am".</summary>
    private static bool TryParseClock(string v, out float hours)
    {
        hours = 0f;
        string s = v.Trim().ToLowerInvariant();
        int ampm = 0;                                   // 0 none, 1 am, 2 pm
        // The suffix is removed and the rest trimmed, so both "6pm" and "6:30 pm" are accepted.
        if (s.EndsWith("am")) { ampm = 1; s = s[..^2].Trim(); }
        else if (s.EndsWith("pm")) { ampm = 2; s = s[..^2].Trim(); }
        int h, m, colon = s.IndexOf(':');
        if (colon >= 0)
        {
            // NumberStyles.None allows digits only, so signs, decimals and inner spaces such as
            // "6: 30" are rejected.
            if (!int.TryParse(s[..colon], NumberStyles.None, CultureInfo.InvariantCulture, out h)
                || !int.TryParse(s[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out m))
                return false;
        }
        else
        {
            if (!int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out int n)) return false;
            // Splits HHMM forms by hundreds: 1800 becomes 18:00 and 630 becomes 6:30. 1875 gives
            // 75 minutes and is rejected below.
            if (n >= 100) { h = n / 100; m = n % 100; }  // "1800", "600"
            else { h = n; m = 0; }
        }
        if (m < 0 || m > 59) return false;
        if (ampm != 0)
        {
            // In 12-hour form the hour must be 1..12: 12am becomes 0, 12pm stays 12 and 6pm
            // becomes 18.
            if (h < 1 || h > 12) return false;
            if (h == 12) h = 0;
            if (ampm == 2) h += 12;
        }
        else if (h < 0 || h > 24 || (h == 24 && m != 0)) return false;
        hours = h + m / 60f;
        return true;
    }

    /// <summary>
    /// Needs exactly three colon-separated parts, so a target name cannot contain ':'. Corners are
    /// sorted per axis, so "survival:60,45,60:50,30,50" gives min 50,30,50 and max 60,45,60.
    /// </summary>
    private static bool TryParsePortal(string v, out Portal? portal)
    {
        portal = null;
        string[] parts = v.Split(':');
        if (parts.Length != 3) return false;
        string target = parts[0].Trim();
        if (target.Length == 0) return false;
        if (!TryParseVec3(parts[1], out float ax, out float ay, out float az)
            || !TryParseVec3(parts[2], out float bx, out float by, out float bz)) return false;
        portal = new Portal
        {
            Target = target,
            MinX = Math.Min(ax, bx), MaxX = Math.Max(ax, bx),
            MinY = Math.Min(ay, by), MaxY = Math.Max(ay, by),
            MinZ = Math.Min(az, bz), MaxZ = Math.Max(az, bz),
        };
        return true;
    }

    /// <summary>
    /// Needs exactly three comma-separated invariant floats. The outputs are zeroed first, so they
    /// are defined on failure, and a comma decimal like "1,5" makes the part count wrong.
    /// </summary>
    private static bool TryParseVec3(string v, out float x, out float y, out float z)
    {
        x = y = z = 0f;
        string[] p = v.Split(',');
        return p.Length == 3
            && float.TryParse(p[0].Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out x)
            && float.TryParse(p[1].Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out y)
            && float.TryParse(p[2].Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out z);
    }
}
