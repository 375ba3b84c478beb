/*
 * Stores one player's state per world as a binary file under saves/<tag>/<world>.sav. Save always
 * writes the current layout: version, health, position, length-prefixed inventory, length-prefixed
 * armor, hunger and points. Load reads the same order and reads later fields only for newer
 * versions, so older files keep the defaults for those fields. Errors in Save and Load are
 * swallowed, and Delete logs them.
 */
using System.IO;
using System.Numerics;

namespace Alritix;

public static class PlayerStore
{
    public struct Data
    {
        public int[] Inventory;
        public ItemType[] Armor;
        public Vector3 Pos;
        public int Health;
        public int Hunger;
        public int Points;
        /// <summary>
        /// True only when a file was read through every field of its version.
        /// </summary>
        public bool Loaded;
    }

    /// <summary>
    /// Load reads armor from version 2, hunger from version 3 and points from version 4.
    /// </summary>
    const int Version = 4;

    static string Dir(string tag) => Path.Combine(GameData.Path("saves"), Sanitize(tag));
    static string PathFor(string tag, string worldId) => Path.Combine(Dir(tag), Sanitize(worldId) + ".sav");

    public static void Delete(string tag, string worldId)
    {
        // A missing file is not an error for File.Delete; other errors are only logged.
        try { File.Delete(PathFor(tag, worldId)); }
        catch (System.Exception e) { System.Console.WriteLine("Player save delete failed: " + e.Message); }
    }

    public static Data Load(string tag, string worldId)
    {
        // Defaults: 398 inventory slots, 5 armor slots, and 40 health and hunger. These are
        // returned unchanged when no file exists.
        var d = new Data { Inventory = new int[Items.Count], Armor = new ItemType[5], Health = 40, Hunger = 40 };
        try
        {
            string path = PathFor(tag, worldId);
            if (!File.Exists(path)) return d;
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            using var br = new BinaryReader(fs);
            int version = br.ReadInt32();
            d.Health = br.ReadInt32();
            d.Pos = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            // Every stored slot is read to keep the stream aligned. Extra slots beyond 398 are
            // dropped, and missing ones stay 0.
            int n = br.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                int slot = br.ReadInt32();
                if (i < d.Inventory.Length) d.Inventory[i] = slot;
            }
            if (version >= 2)
            {
                int armorCount = br.ReadInt32();
                for (int i = 0; i < armorCount; i++)
                {
                    // Armor is stored as an int and narrowed to ushort, matching Save.
                    var item = (ItemType)(ushort)br.ReadInt32();
                    if (i < d.Armor.Length) d.Armor[i] = item;
                }
            }
            if (version >= 3) d.Hunger = br.ReadInt32();
            // Negative points load as 0.
            if (version >= 4) d.Points = System.Math.Max(0, br.ReadInt32());
            d.Loaded = true;
        }
        catch { /* unreadable save => start fresh (not loaded) */ }
        // After a failed read, fields read before the failure keep their values while Loaded stays
        // false.
        return d;
    }

    public static void Save(string tag, string worldId, int[] inventory, ItemType[] armor, Vector3 pos, int health, int hunger, int points)
    {
        // Does nothing for an empty tag or a null inventory, even though Sanitize would map an
        // empty tag to "player".
        if (string.IsNullOrEmpty(tag) || inventory == null) return;
        try
        {
            Directory.CreateDirectory(Dir(tag));
            using var fs = new FileStream(PathFor(tag, worldId), FileMode.Create, FileAccess.Write);
            using var bw = new BinaryWriter(fs);
            bw.Write(Version);
            bw.Write(health);
            bw.Write(pos.X); bw.Write(pos.Y); bw.Write(pos.Z);
            bw.Write(inventory.Length);
            foreach (int v in inventory) bw.Write(v);
            // A null armor array is written as count 0.
            int armorCount = armor?.Length ?? 0;
            bw.Write(armorCount);
            for (int i = 0; i < armorCount; i++) bw.Write((int)(ushort)armor[i]);
            bw.Write(hunger);
            bw.Write(System.Math.Max(0, points));
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Replaces every character that is not a letter, digit or underscore, so no separators or dots
    /// remain. Distinct tags such as "a.b" and "a-b" both become "a_b".
    /// </summary>
    static string Sanitize(string tag)
    {
        var chars = (string.IsNullOrEmpty(tag) ? "player" : tag).ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '_') chars[i] = '_';
        return new string(chars);
    }
}
