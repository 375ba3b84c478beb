/*
 * Keeps role-based permission nodes in memory and mirrors every change to permissions.cfg. Groups
 * map to node sets, each user maps to one group, and users may also hold extra nodes; '*' in a set
 * grants every node. The constructor loads the file, writing a default file first if none exists,
 * migrates old files once, restores any missing built-in tiers, and saves if anything changed.
 * Every mutating method rewrites the whole file straight away.
 */

namespace Alritix;


public class Permissions
{
    const string Path = "permissions.cfg";

    public const string DefaultGroup = "default";
    public const string AdminGroup = "admin";

    /// <summary>
    /// All three maps and every node set compare with OrdinalIgnoreCase, so 'Admin' and 'admin'
    /// name the same group, user or node.
    /// </summary>
    readonly Dictionary<string, HashSet<string>> groups = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Users with no entry here fall back to DefaultGroup through GroupOf, so only users assigned
    /// another group need an entry.
    /// </summary>
    readonly Dictionary<string, string> userGroup = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, HashSet<string>> userNodes = new(StringComparer.OrdinalIgnoreCase); // per-user extras over their group

    public Permissions()
    {
        Load();
    }

    /// <summary>Group permission plus per-user extra nodes.</summary>
    public bool Has(string user, string node) => (groups.TryGetValue(GroupOf(user), out var s) && (s.Contains("*") || s.Contains(node)))
                                                 | (userNodes.TryGetValue(user, out var u) && (u.Contains("*") || u.Contains(node)));

    /// <summary>
    /// Checks only the group's nodes, so a user whose extra nodes include '*' gets true from Has
    /// for every node but false from HasAll.
    /// </summary>
    public bool HasAll(string user) =>
        groups.TryGetValue(GroupOf(user), out var s) && s.Contains("*");

    /// <summary>
    /// A user line naming a group the file never defines is kept as written; Has then finds no
    /// group set, and only that user's extra nodes count.
    /// </summary>
    public string GroupOf(string user) => userGroup.TryGetValue(user, out var g) ? g : DefaultGroup;

    public IEnumerable<string> GroupNames => groups.Keys;
    public bool GroupExists(string g) => groups.ContainsKey(g);
    public bool GroupHasAll(string g) => groups.TryGetValue(g, out var s) && s.Contains("*");
    /// <summary>
    /// Returns the stored set itself rather than a copy, so changing that group while a caller
    /// enumerates the result makes the enumeration throw.
    /// </summary>
    public IEnumerable<string> NodesOf(string g) => groups.TryGetValue(g, out var s) ? s : Enumerable.Empty<string>();
    public IEnumerable<string> UserNodesOf(string user) => userNodes.TryGetValue(user, out var s) ? s : Enumerable.Empty<string>();

    public bool CreateGroup(string g)
    {
        if (groups.ContainsKey(g)) return false;
        groups[g] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Save();
        return true;
    }

    public bool DeleteGroup(string g)
    {
        // The default and admin tiers can never be deleted, and members of a deleted group are
        // moved back to default before saving.
        if (g.Equals(DefaultGroup, StringComparison.OrdinalIgnoreCase)
            || g.Equals(AdminGroup, StringComparison.OrdinalIgnoreCase)
            || !groups.Remove(g)) return false;
        foreach (var user in userGroup.Where(kv => kv.Value.Equals(g, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList())
            userGroup[user] = DefaultGroup;
        Save();
        return true;
    }

    public bool AddNode(string g, string node)
    {
        if (!groups.TryGetValue(g, out var s)) return false;
        s.Add(node);
        Save();
        return true;
    }

    public bool RemoveNode(string g, string node)
    {
        if (!groups.TryGetValue(g, out var s)) return false;
        // The admin tier cannot lose '*'; removing a node the group does not have still returns
        // true and saves.
        if (g.Equals(AdminGroup, StringComparison.OrdinalIgnoreCase) && node == "*") return false;
        s.Remove(node);
        Save();
        return true;
    }

    public bool SetUserGroup(string user, string g)
    {
        if (!groups.ContainsKey(g)) return false;
        userGroup[user] = g;
        Save();
        return true;
    }

    public bool AddUserNode(string user, string node)
    {
        if (!userNodes.TryGetValue(user, out var s))
            userNodes[user] = s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool added = s.Add(node);
        // Unlike AddNode, a node the user already has returns false and skips the save.
        if (added) Save();
        return added;
    }

    public bool RemoveUserNode(string user, string node)
    {
        if (!userNodes.TryGetValue(user, out var s) || !s.Remove(node)) return false;
        // An emptied set is dropped, so Save writes no blank userperm line for that user.
        if (s.Count == 0) userNodes.Remove(user);
        Save();
        return true;
    }

    public void Reload() => Load();

    /// <summary>
    /// Counts only users whose group contains '*'; a user granted '*' as an extra node does not
    /// count, and neither does an admin group with no members.
    /// </summary>
    public bool AnyAdminExists()
    {
        foreach (var kv in userGroup)
            if (groups.TryGetValue(kv.Value, out var s) && s.Contains("*")) return true;
        return false;
    }


    void Load()
    {
        // A fresh default file carries the schema marker, so a new install never runs the
        // migration below.
        if (!File.Exists(Path)) WriteDefault();
        groups.Clear();
        userGroup.Clear();
        userNodes.Clear();
        bool migrated = false;
        try
        {
            var lines = File.ReadAllLines(Path);
            // The marker line starts with '#', so the parse loop skips it as a comment; this scan
            // is the only place it is detected.
            bool schemaAware = lines.Any(x => x.Trim().Equals("# permission-schema=2", StringComparison.OrdinalIgnoreCase));
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Lines lacking the colon or the equals sign are skipped silently, and a later
                // line for the same kind and name replaces an earlier one.
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                string kind = line.Substring(0, colon).Trim().ToLowerInvariant();
                var rest = line.Substring(colon + 1);
                int eq = rest.IndexOf('=');
                if (eq < 0) continue;
                string name = rest.Substring(0, eq).Trim();
                string value = rest.Substring(eq + 1).Trim();
                if (kind == "group")
                {
                    var perms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var p in value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                        perms.Add(p.Trim());
                    groups[name] = perms;
                }
                else if (kind == "user")
                {
                    userGroup[name] = value;
                }
                else if (kind == "userperm")
                {
                    var perms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var p in value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                        perms.Add(p.Trim());
                    userNodes[name] = perms;
                }
            }

            // A permissions.cfg written before breaking/building became permissions still lists the
            // old default node set. Grant the two missing nodes on the default tiers once; the
            // server owner's subsequent /group edits are what keep them revoked.
            if (!schemaAware)
            {
                if (groups.TryGetValue(DefaultGroup, out var defaults))
                {
                    defaults.Add("build");
                    defaults.Add("break");
                }
                if (groups.TryGetValue("moderator", out var mod))
                {
                    mod.Add("build");
                    mod.Add("break");
                }
                // Setting migrated forces the save below, and Save always writes the schema
                // marker, so the next load skips this block.
                migrated = true;
            }
        }
        catch (Exception ex) { Console.WriteLine($"Permissions load error: {ex.Message}"); }

        // These steps run even after a read error, so the three built-in tiers always exist once
        // Load returns.
        bool created = false;
        if (!groups.ContainsKey(DefaultGroup))
        {
            groups[DefaultGroup] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "help", "list", "build", "break", "plotme.use" };
            created = true;
        }
        if (!groups.ContainsKey("moderator"))
        {
            groups["moderator"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "help", "list", "build", "break", "plotme.use", "kick", "ban", "timeout", "silence" };
            created = true;
        }
        if (!groups.ContainsKey(AdminGroup))
        {
            groups[AdminGroup] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "*" };
            created = true;
        }
        // HashSet.Add returns false when plotme.use is already present, so this marks a change
        // only for group sets that lacked it.
        if (migrated && groups[DefaultGroup].Add("plotme.use")) created = true;
        if (migrated && groups["moderator"].Add("plotme.use")) created = true;
        if (created || migrated) Save(); // group set changed - persist it
    }

    void WriteDefault()
    {
        File.WriteAllText(Path, "# Alritix permissions\n" +
            "# permission-schema=2\n" +
            "# group: <name> = node1, node2   (use * for all permissions)\n" +
            "# Built-in tiers: default (regular players), moderator, admin.\n" +
            "group: default = help, list, build, break, plotme.use\n" +
            "group: moderator = help, list, build, break, plotme.use, kick, ban, timeout, silence\n" +
            "group: admin = *\n" +
            "# Promote a player:  /user <player> group moderator   (or admin)\n" +
            "# The first player to join becomes admin automatically.\n");
    }

    void Save()
    {
        try
        {
            // Opening a StreamWriter with just a path overwrites the file, so hand-written
            // comments other than the two header lines are lost on every save.
            using var w = new StreamWriter(Path);
            w.WriteLine("# Alritix permissions");
            w.WriteLine("# permission-schema=2");
            foreach (var kv in groups)
                w.WriteLine($"group: {kv.Key} = {string.Join(", ", kv.Value)}");
            foreach (var kv in userGroup)
                w.WriteLine($"user: {kv.Key} = {kv.Value}");
            foreach (var kv in userNodes)
                w.WriteLine($"userperm: {kv.Key} = {string.Join(", ", kv.Value)}");
        }
        catch (Exception ex) { Console.WriteLine($"Permissions save error: {ex.Message}"); }
    }
}
