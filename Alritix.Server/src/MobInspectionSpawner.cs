/*
 * Two independent tools share this file: a catalog of spawnable creature entries and a store of
 * bans and chat silences. The catalog is built once when the type initializes, then checked to
 * cover every species except Player and to have unique primary names. Lookups match typed names
 * exactly first and by prefix second, and spawning runs the chosen entry's placement delegate.
 * Bans and silences live in two uid-keyed dictionaries that are loaded from a pipe-separated text
 * file at construction. The whole file is rewritten after every change, and expired entries are
 * dropped when a lookup finds them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
namespace Alritix;

public static class MobInspectionSpawner
{
    /// <summary>
    /// Static field initializers run before the static constructor body, so the validation below
    /// always sees the finished array. Any exception there surfaces as a
    /// TypeInitializationException on first use of the class.
    /// </summary>
    private static readonly MobInspectionTarget[] targets = BuildTargets();
    /// <summary>
    /// This is the same array in build order, which is also the order Find and NameLines walk it.
    /// </summary>
    public static IReadOnlyList<MobInspectionTarget> Targets => targets;

    static MobInspectionSpawner()
    {
        // Coverage is tracked as a set because several entries share one species; Undertaker,
        // Sentinel and Ruined Warden are all MobSpecies.Zombie.
        var covered = new HashSet<MobSpecies>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var target in targets)
        {
            covered.Add(target.Species);
            // Only the first alias must be non-blank and unique. It is compared case-insensitively
            // but without the underscore, hyphen and space stripping Find applies. Later aliases
            // may repeat across entries, and Find then returns the earlier entry.
            if (target.Aliases == null || target.Aliases.Length == 0 || string.IsNullOrWhiteSpace(target.Aliases[0]))
                throw new InvalidOperationException("A mob inspection target has no name.");
            if (!names.Add(target.Aliases[0]))
                throw new InvalidOperationException("Duplicate mob inspection name: " + target.Aliases[0]);
        }
        var missing = new List<string>();
        // Adding a MobSpecies value without a catalog entry makes the type initializer throw and
        // list the missing names.
        foreach (MobSpecies species in Enum.GetValues(typeof(MobSpecies)))
        {
            if (species == MobSpecies.Player)
                continue;
            if (!covered.Contains(species))
                missing.Add(species.ToString());
        }
        if (missing.Count > 0)
            throw new InvalidOperationException("Mob inspection catalog is missing: " + string.Join(", ", missing));
    }

    /// <summary>
    /// Returns null for null or blank input and for no match. Every alias of every entry is tried
    /// for an exact match before any prefix match, so an exact alias is never shadowed by a prefix
    /// hit on an earlier entry. For example, "Spore Prow" normalizes to "sporeprow", has no exact
    /// match, and is a prefix of "sporeprowler", giving the Spore Prowler. "she" resolves to the
    /// sheep because it precedes the Sheep Herder.
    /// </summary>
    public static MobInspectionTarget Find(string value)
    {
        string wanted = Normalize(value);
        if (wanted.Length == 0)
            return null;
        foreach (var target in targets)
            foreach (string alias in target.Aliases)
                if (Normalize(alias) == wanted)
                    return target;
        // Inputs shorter than three characters only match exactly, so "sk" finds nothing even
        // though "skeleton" starts with it.
        if (wanted.Length < 3)
            return null;
        foreach (var target in targets)
            foreach (string alias in target.Aliases)
                if (Normalize(alias).StartsWith(wanted, StringComparison.Ordinal))
                    return target;
        return null;
    }

    /// <summary>
    /// The result is false for a null target or when a water-column placement finds no suitable
    /// water; land placements always report true. Land spawns use groundPosition, while column
    /// spawns use x and z.
    /// </summary>
    public static bool TrySpawn(MobManager mobs, World world, MobInspectionTarget target,
        Vector3 groundPosition, int x, int z)
        => target != null && target.Place(mobs, world, groundPosition, x, z);

    /// <summary>
    /// Names are packed greedily and lazily. With maxLength 20, names of 10 and 8 characters fit as
    /// 10 + 2 + 8 = 20, and a third name starts a new line. A single name longer than maxLength
    /// still gets its own line because the split requires a non-empty line.
    /// </summary>
    public static IEnumerable<string> NameLines(int maxLength = 96)
    {
        string line = "";
        foreach (var target in targets)
        {
            string next = line.Length == 0 ? target.Name : line + ", " + target.Name;
            if (line.Length > 0 && next.Length > maxLength)
            {
                yield return line;
                line = target.Name;
            }
            else line = next;
        }
        // This flushes the last partial line; an empty catalog yields nothing.
        if (line.Length > 0)
            yield return line;
    }

    /// <summary>
    /// Null becomes empty, and case, underscores, hyphens and spaces are all ignored, so
    /// "Skeleton_Archer" and "skeleton archer" both become "skeletonarcher".
    /// </summary>
    static string Normalize(string value) => (value ?? "").Trim().ToLowerInvariant()
        .Replace("_", "").Replace("-", "").Replace(" ", "");
    /// <summary>
    /// The alias string is split on '|', and its first piece is the primary name the static
    /// constructor requires to be unique.
    /// </summary>
    static MobInspectionTarget Target(MobSpecies species, string aliases, string label,
        Func<MobManager, World, Vector3, int, int, bool> place, string note = null, string requirement = null)
        => new MobInspectionTarget(species, aliases.Split('|'), label, place, note, requirement);

    /// <summary>
    /// Hand-written entries come first and ambient wildlife is appended after them, so on alias
    /// clashes the hand-written entries win in Find. Flying creatures are raised above the ground
    /// point, for example the Rook by 4 units. Water-column entries return the spawn call's result
    /// so failure reaches TrySpawn.
    /// </summary>
    static MobInspectionTarget[] BuildTargets()
    {
        var result = new List<MobInspectionTarget>
        {
            Target(MobSpecies.Zombie, "undertaker|enemy|zombie", "an Undertaker",
                (m, w, p, x, z) => { m.SpawnAt(p, ItemType.None); return true; }),
            Target(MobSpecies.Zombie, "sentinel|archer|bow", "a Sentinel",
                (m, w, p, x, z) => { m.SpawnAt(p, ItemType.Bow); return true; }),
            Target(MobSpecies.Skeleton, "skeleton|skeletonarcher", "a Skeleton Archer",
                (m, w, p, x, z) => { m.SpawnSpeciesAt(p, MobSpecies.Skeleton); return true; }),
            Target(MobSpecies.Hollow, "hollow", "a Hollow",
                (m, w, p, x, z) => { m.SpawnHollowAt(p); return true; }),
            Target(MobSpecies.Zombie, "ruinedwarden|warden", "a Ruined Warden",
                (m, w, p, x, z) => { m.SpawnWardenAt(p); return true; }),
            Target(MobSpecies.Spider, "spider", "a Spider",
                (m, w, p, x, z) => { m.SpawnSpiderAt(p); return true; }),
            Target(MobSpecies.SporeProwler, "sporeprowler|prowler|spore", "a Spore Prowler",
                (m, w, p, x, z) => { m.SpawnSporeProwlerAt(p); return true; }),
            Target(MobSpecies.Shardback, "shardback", "a Shardback",
                (m, w, p, x, z) => { m.SpawnShardbackAt(p); return true; }),
            Target(MobSpecies.SiegeGnawer, "siegegnawer|gnawer|siege", "a Siege Gnawer",
                (m, w, p, x, z) => { m.SpawnSiegeGnawerAt(p); return true; }),
            Target(MobSpecies.Wayfarer, "wayfarer", "the Wayfarer",
                (m, w, p, x, z) => { m.SpawnWayfarerAt(p); return true; }),
            Target(MobSpecies.CinderHound, "cinderhound|hound", "a Cinder Hound pack",
                (m, w, p, x, z) => { m.SpawnCinderHoundPackAt(p); return true; }),
            Target(MobSpecies.Latch, "latch", "a dormant Latch",
                (m, w, p, x, z) => { m.SpawnLatchAt(p); return true; }, "walk up to it."),
            Target(MobSpecies.DuneSifter, "dunesifter|dune|sifter", "a Dune Sifter",
                (m, w, p, x, z) => { m.SpawnDuneSifterAt(p); return true; }),
            Target(MobSpecies.Bellwether, "bellwether|bell", "a Bellwether",
                (m, w, p, x, z) => { m.SpawnBellwetherAt(p); return true; }),
            Target(MobSpecies.Threshhare, "threshhare|thresh|hare", "a Threshhare",
                (m, w, p, x, z) => { m.SpawnThreshhareAt(p); return true; }),
            Target(MobSpecies.Bramblehart, "bramblehart|bramble|hart", "a Bramblehart",
                (m, w, p, x, z) => { m.SpawnBramblehartAt(p); return true; }, "respect the trees."),
            Target(MobSpecies.Rimehorn, "rimehorn|rime", "a Rimehorn",
                (m, w, p, x, z) => { m.SpawnRimehornAt(p); return true; }),
            Target(MobSpecies.Seamnose, "seamnose|seam", "a Seamnose",
                (m, w, p, x, z) => { m.SpawnSeamnoseAt(p); return true; }, "offer it coal."),
            Target(MobSpecies.Rook, "rook", "a Rook",
                (m, w, p, x, z) => { m.SpawnRookAt(p + new Vector3(0, 4, 0)); return true; },
                "keep an eye on loose valuables."),
            Target(MobSpecies.Sunscale, "sunscale|sun", "a Sunscale",
                (m, w, p, x, z) => { m.SpawnSunscaleAt(p); return true; }),
            Target(MobSpecies.Kilnback, "kilnback|kiln", "a Kilnback",
                (m, w, p, x, z) => { m.SpawnKilnbackAt(p); return true; }, "offer it raw ore near lava."),
            Target(MobSpecies.Echojaw, "echojaw|echo", "an Echojaw",
                (m, w, p, x, z) => { m.SpawnEchojawAt(p + new Vector3(0, 3, 0)); return true; },
                "it hunts movement, not sight."),
            Target(MobSpecies.Cairnhand, "cairnhand|cairn", "a Cairnhand",
                (m, w, p, x, z) => { m.SpawnCairnhandAt(p); return true; }),
            Target(MobSpecies.Miregraft, "miregraft|mire|graft", "a Miregraft",
                (m, w, p, x, z) => { m.SpawnMiregraftAt(p); return true; }, "mushrooms coax it from livestock."),
            Target(MobSpecies.Frostlace, "frostlace|frost", "a Frostlace",
                (m, w, p, x, z) => { m.SpawnFrostlaceAt(p); return true; }, "offer it string beside exposed water."),
            Target(MobSpecies.Tillermoth, "tillermoth|tiller|moth", "a Tillermoth",
                (m, w, p, x, z) => { m.SpawnTillermothAt(p + new Vector3(0, 3.5f, 0)); return true; }, "offer it a flower near crops."),
            Target(MobSpecies.Hushowl, "hushowl|hush|owl", "a Hushowl",
                (m, w, p, x, z) => { m.SpawnHushowlAt(p + new Vector3(0, 4, 0)); return true; }),
            Target(MobSpecies.Broodbloom, "broodbloom|brood|bloom", "a Broodbloom",
                (m, w, p, x, z) => { m.SpawnBroodbloomAt(p); return true; }, "interrupt it before the brood hatches."),
            Target(MobSpecies.Snuffer, "snuffer", "a Snuffer",
                (m, w, p, x, z) => { m.SpawnSnufferAt(p); return true; }, "it will go for your torches."),
            Target(MobSpecies.Stormcaller, "stormcaller|storm", "a Stormcaller",
                (m, w, p, x, z) => { m.SpawnStormcallerAt(p); return true; }, "it melts unless it's raining (/weather rain)."),
            Target(MobSpecies.Quill, "quill", "a Quill",
                (m, w, p, x, z) => { m.SpawnQuillAt(p); return true; }),
            Target(MobSpecies.Draybeast, "draybeast|dray", "a Draybeast",
                (m, w, p, x, z) => { m.SpawnDraybeastAt(p); return true; }, "offer it wheat."),
            Target(MobSpecies.Deepmaw, "deepmaw|shark", "a Deepmaw",
                (m, w, p, x, z) => m.TrySpawnDeepmawAtColumn(w, x, z), "don't swim.", "A Deepmaw needs deep water — aim at open ocean."),
            Target(MobSpecies.Glimmer, "glimmer", "a Glimmer school",
                (m, w, p, x, z) => m.TrySpawnInWaterColumn(w, x, z, MobSpecies.Glimmer, 6), null, "Glimmers need water — aim at a lake or ocean."),
            Target(MobSpecies.Fish, "fish", "a fish",
                (m, w, p, x, z) => m.TrySpawnInWaterColumn(w, x, z, MobSpecies.Fish, 1), null, "Fish need water — aim at a lake or ocean."),
            Target(MobSpecies.Cat, "cat", "a cat",
                (m, w, p, x, z) => { m.SpawnCatAt(p); return true; }),
            Target(MobSpecies.Pig, "pig", "a pig",
                (m, w, p, x, z) => { m.SpawnSpeciesAt(p, MobSpecies.Pig); return true; }),
            Target(MobSpecies.Sheep, "sheep", "a sheep",
                (m, w, p, x, z) => { m.SpawnSpeciesAt(p, MobSpecies.Sheep); return true; }),
            Target(MobSpecies.Cow, "cow", "a cow",
                (m, w, p, x, z) => { m.SpawnSpeciesAt(p, MobSpecies.Cow); return true; }),
            Target(MobSpecies.Bird, "bird", "a bird",
                (m, w, p, x, z) => { m.SpawnSpeciesAt(p + new Vector3(0, 5, 0), MobSpecies.Bird); return true; }),
            Target(MobSpecies.SheepHerder, "sheepherder|herder|shepherd", "a Sheep Herder",
                (m, w, p, x, z) => { m.SpawnSpeciesAt(p, MobSpecies.SheepHerder); return true; }),
            Target(MobSpecies.Ashwing, "ashwing", "an Ashwing",
                (m, w, p, x, z) => { m.SpawnSpeciesAt(p + new Vector3(0, 5, 0), MobSpecies.Ashwing); return true; }),
            Target(MobSpecies.Airloom, "airloom", "an Airloom",
                (m, w, p, x, z) => m.TrySpawnInWaterColumn(w, x, z, MobSpecies.Airloom, 1), null, "An Airloom needs water — aim at a lake or ocean."),
            Target(MobSpecies.Elio, "elio", "an Elio",
                (m, w, p, x, z) => { m.SpawnSpeciesAt(p, MobSpecies.Elio); return true; }),
            Target(MobSpecies.MountainEagle, "mountaineagle|eagle", "a Mountain Eagle",
                (m, w, p, x, z) => { m.AddMountainEagleEntity(MobSpecies.MountainEagle, p + new Vector3(0, 5, 0), 100); return true; }),
            Target(MobSpecies.MountainEagleNest, "mountaineaglenest|nest", "a Mountain Eagle nest",
                (m, w, p, x, z) => { m.AddMountainEagleEntity(MobSpecies.MountainEagleNest, p, 36); return true; })
        };
        // Species after the Mountain Eagle nest spawn through SpawnSpeciesAt, Player excepted.
        for (var species = MobSpecies.MountainEagleNest + 1; species < MobSpecies.Player; species++)
        {
            var captured = species;
            result.Add(Target(captured, captured.ToString().ToLowerInvariant(), ("AEIOU".IndexOf(captured.ToString()[0]) >= 0 ? "an " : "a ") + captured,
                (m, w, p, x, z) => { m.SpawnSpeciesAt(p, captured); return true; }));
        }
        // Each profile's AssetName is used as the alias string, so it is split on '|' like the
        // hand-written ones.
        foreach (var profile in AmbientWildlife.Profiles)
        {
            bool aquatic = AmbientWildlife.IsAquatic(profile.Species);
            bool flying = AmbientWildlife.IsFlying(profile.Species);
            // The article is "an" when the first letter is A, E, I, O or U in any case. An empty
            // DisplayName would throw here and fail type initialization.
            string label = ("AEIOU".IndexOf(char.ToUpperInvariant(profile.DisplayName[0])) >= 0 ? "an " : "a ") + profile.DisplayName;
            var captured = profile;
            // Aquatic species spawn one creature in the water column and carry a requirement
            // message. All others spawn at the ground point, or 5 units higher if flying, and
            // always succeed.
            result.Add(Target(captured.Species, captured.AssetName, label, aquatic
                ? (Func<MobManager, World, Vector3, int, int, bool>)((m, w, p, x, z) => m.TrySpawnInWaterColumn(w, x, z, captured.Species, 1))
                : (Func<MobManager, World, Vector3, int, int, bool>)((m, w, p, x, z) => { m.SpawnSpeciesAt(flying ? p + new Vector3(0, 5, 0) : p, captured.Species); return true; }),
                null, aquatic ? captured.DisplayName + " needs water — aim at a lake or ocean." : null));
        }
        return result.ToArray();
    }
}
/// <summary>
/// Keeps bans and silences as uid-keyed entries with a UTC expiry, persisting every change to a
/// text file.
/// </summary>
public class Moderation
{
    /// <summary>
    /// This relative path resolves against the process's current working directory.
    /// </summary>
    private const string Path = "moderation.cfg";
    /// <summary>
    /// Uids match case-sensitively, while name lookups below ignore case.
    /// </summary>
    private readonly Dictionary<string, Entry> bans = new Dictionary<string, Entry>(StringComparer.Ordinal);
    private readonly Dictionary<string, Entry> silences = new Dictionary<string, Entry>(StringComparer.Ordinal);
    /// <summary>
    /// Expiry is compared with DateTime.UtcNow, and loaded ticks are tagged UTC, so Until should be
    /// given in UTC.
    /// </summary>
    public class Entry { public string Uid, Name, Reason; public DateTime Until; }
    /// <summary>
    /// Load errors are logged, not thrown, so construction succeeds with whatever was read.
    /// </summary>
    public Moderation() { Load(); }

    // ---- public API ----
    public void Ban(string uid, string name, DateTime until, string reason) { if (uid == null) return; bans[uid] = new Entry { Uid = uid, Name = name, Reason = reason ?? "", Until = until }; Save(); }
    /// <summary>
    /// A lookup that finds an expired entry removes it and rewrites the file as a side effect.
    /// </summary>
    public bool IsBanned(string uid, out Entry e) { return Active(bans, uid, out e); }
    /// <summary>
    /// Returns true whenever an entry existed, including an expired one not yet purged by a lookup.
    /// </summary>
    public bool Pardon(string uid) { return Remove(bans, uid); }

    /// <summary>
    /// A repeat silence replaces the earlier entry for that uid, including its expiry.
    /// </summary>
    public void Silence(string uid, string name, DateTime until, string reason) { if (uid == null) return; silences[uid] = new Entry { Uid = uid, Name = name, Reason = reason ?? "", Until = until }; Save(); }
    public bool IsSilenced(string uid, out Entry e) { return Active(silences, uid, out e); }
    public bool Unsilence(string uid) { return Remove(silences, uid); }

    // Offline lookup: find a uid for a name regardless of whether active (for unban/unsilence by name).
    public string BannedUidByName(string name) { return UidByName(bans, name); }
    /// <summary>
    /// Expired entries not yet purged still match. With duplicate names, the first in dictionary
    /// enumeration order wins, and a null name finds nothing.
    /// </summary>
    public string SilencedUidByName(string name) { return UidByName(silences, name); }

    private bool Active(Dictionary<string, Entry> d, string uid, out Entry e)
    {
        e = null;
        Entry x;
        if (uid == null || !d.TryGetValue(uid, out x)) return false;
        // An entry expires at exactly Until, not after it.
        if (DateTime.UtcNow >= x.Until) { d.Remove(uid); Save(); return false; } // expired
        e = x; return true;
    }
    private bool Remove(Dictionary<string, Entry> d, string uid)
    {
        if (uid == null) return false;
        // The file is rewritten only when something was actually removed.
        if (!d.Remove(uid)) return false;
        Save();
        return true;
    }
    private static string UidByName(Dictionary<string, Entry> d, string name)
    {
        foreach (Entry x in d.Values)
            if (x.Name != null && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return x.Uid;
        return null;
    }

    // ---- persistence (line-based, '|'-separated; reason/name sanitized of '|') ----
    private void Load()
    {
        // No file means both lists start empty.
        if (!File.Exists(Path)) return;
        try
        {
            foreach (string raw in File.ReadAllLines(Path))
            {
                string ln = raw.Trim();
                if (ln.Length == 0 || ln.StartsWith("#")) continue;
                // Names and reasons are saved with '|' replaced, so five fields are expected;
                // shorter lines are skipped and extra fields ignored.
                string[] p = ln.Split('|');
                if (p.Length < 5) continue;
                long ticks;
                // A tick count outside DateTime's range throws in the constructor below. The outer
                // catch then logs it and stops reading the remaining lines.
                if (!long.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)) continue;
                var e = new Entry { Uid = p[1], Until = new DateTime(ticks, DateTimeKind.Utc), Name = p[3], Reason = p[4] };
                if (DateTime.UtcNow >= e.Until) continue; // skip already-expired

                // Unknown kinds are ignored, and a later line for the same uid overwrites an
                // earlier one.
                if (p[0] == "ban") bans[e.Uid] = e;
                else if (p[0] == "silence") silences[e.Uid] = e;
            }
        }
        catch (Exception ex) { Console.WriteLine("Moderation load error: " + ex.Message); }
    }
    private void Save()
    {
        try
        {
            // The file is created or truncated and written whole. If writing fails, the in-memory
            // state stays as it is and only a message is logged.
            using (var sw = new StreamWriter(Path))
            {
                // Load skips this header through its '#' check.
                sw.WriteLine("# Alritix moderation: kind|uid|untilTicksUtc|name|reason");
                foreach (Entry e in bans.Values) sw.WriteLine(ToLine("ban", e));
                foreach (Entry e in silences.Values) sw.WriteLine(ToLine("silence", e));
            }
        }
        catch (Exception ex) { Console.WriteLine("Moderation save error: " + ex.Message); }
    }
    private static string ToLine(string kind, Entry e)
    {
        // Ticks are written with the invariant culture to match Load's parse, so an expiry
        // round-trips exactly.
        return kind + "|" + e.Uid + "|" + e.Until.Ticks.ToString(CultureInfo.InvariantCulture)
             + "|" + Clean(e.Name) + "|" + Clean(e.Reason);
    }
    /// <summary>
    /// Each entry stays on one line with five fields, so "spam | ads" is saved as "spam / ads".
    /// </summary>
    private static string Clean(string s) { return (s ?? "").Replace('|', '/').Replace('\n', ' ').Replace('\r', ' '); }
}
