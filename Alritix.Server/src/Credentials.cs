/*
 * Keeps one saved sign-in in login.cfg under the game data folder and reads it back on start. Load
 * yields either a password sign-in or a token sign-in marked by an auth line. Save, SaveMicrosoft
 * and Clear each rewrite the whole file, so only one sign-in is ever stored, and every file error
 * is silently swallowed. The pw and token values are stored as Base64 of their UTF-8 bytes.
 */
using System.Numerics;
using System.Text;

namespace Alritix;

/// <summary>
/// Logs the launcher in automatically using login.cfg (tag=/name=/pw= lines).
/// PROTOTYPE ONLY: the password is base64-obfuscated, not encrypted or hashed — anyone who gets hold
/// of login.cfg can read it. Fine for placeholder accounts, never for real ones.
/// </summary>
public static class Credentials
{
    /// <summary>
    /// Password is unset for token sign-ins; Token may be null when the token line is absent or not
    /// valid Base64.
    /// </summary>
    public struct Saved {
        public string Tag, Name, Password;
        // Saved Microsoft sign-in token.
        public string? Token;
        public bool IsMicrosoft;
    }

    private static readonly string Path = GameData.Path("login.cfg");

    /// <summary>Central account server unless CS_ACCOUNT_URL overrides it.</summary>
    public static readonly string AccountUrl;

    /// <summary>Public signup/landing page on the same host.</summary>
    public static readonly string SignupUrl;

    /// <summary>
    /// CS_ACCOUNT_URL is used when it is non-empty, with trailing slashes removed; SignupUrl is
    /// always AccountUrl plus "/".
    /// </summary>
    static Credentials()
    {
        string? env = Environment.GetEnvironmentVariable("CS_ACCOUNT_URL");
        AccountUrl = env != null && env.Length > 0 ? env.TrimEnd('/') : "https://id.accounts.example";
        SignupUrl = AccountUrl + "/";
    }

    /// <summary>
    /// When the file is missing, a comment-only template is written and null returned. Keys here
    /// are case-insensitive, and any exception also yields null.
    /// </summary>
    public static Saved? Load()
    {
        try
        {
            if (!File.Exists(Path)) { WriteTemplate(); return null; }
            string? tag = null, name = null, pw = null, auth = null, token = null;
            foreach (var raw in File.ReadAllLines(Path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line[..eq].Trim().ToLowerInvariant();
                string val = line[(eq + 1)..].Trim();
                switch (key)
                {
                    case "tag": tag = val; break;
                    case "name": name = val; break;
                    case "pw": pw = Deobfuscate(val); break;
                    case "auth": auth = val; break;
                    case "token": token = Deobfuscate(val); break;
                }
            }
            // A password sign-in takes precedence over a token one, and a blank name falls back to
            // the tag.
            if (!string.IsNullOrEmpty(tag) && !string.IsNullOrEmpty(pw))
                return new Saved { Tag = tag!, Name = string.IsNullOrEmpty(name) ? tag! : name!, Password = pw! };
            if (!string.IsNullOrEmpty(tag)
                && string.Equals(auth, "microsoft", StringComparison.OrdinalIgnoreCase))
            {
                return new Saved
                {
                    Tag = tag!,
                    Name = string.IsNullOrEmpty(name) ? tag! : name!,
                    Token = token,
                    IsMicrosoft = true
                };
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Replaces the whole file, dropping any saved token.
    /// </summary>
    public static void Save(string tag, string name, string password)
    {
        try
        {
            File.WriteAllText(Path,
                $"# Alritix login. The password below is only base64-obfuscated,\n" +
                $"# NOT encrypted — prototype only. Delete this file to log out.\n" +
                $"tag={tag}\nname={name}\npw={Obfuscate(password)}\n");
        }
        catch { }
    }

    public static void SaveMicrosoft(string tag, string name, string token)
    {
        try
        {
            File.WriteAllText(Path,
                "# Alritix login. Microsoft sign-in is completed in your browser.\n" +
                "auth=microsoft\n" +
                $"tag={tag}\nname={name}\ntoken={Obfuscate(token)}\n");
        }
        catch { }
    }

    /// <summary>
    /// Leaves only comments, so the next Load returns null without writing the template again.
    /// </summary>
    public static void Clear()
    {
        try { File.WriteAllText(Path, "# Alritix login. (Logged out — log in from the game to save\n# a new account here.)\n"); } catch { }
    }

    private static void WriteTemplate()
    {
        try
        {
            File.WriteAllText(Path,
                "# Alritix login. After you log in once, your tag/name/password\n" +
                "# are saved here for auto-start. The password is only base64-obfuscated,\n" +
                "# not secure.\n");
        }
        catch { }
    }

    /// <summary>
    /// A null input is encoded as an empty string.
    /// </summary>
    private static string Obfuscate(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));

    private static string? Deobfuscate(string s)
    {
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
        catch { return null; }
    }
}

/// <summary>An item pile left in the world: placed by throwing a slot, or by a player dying.</summary>
public class DropPile
{
    public int Id;
    public Vector3 Pos;                        // eye level of the deposit/death spot
    /// <summary>
    /// One count per index; a pile whose entries are all zero or less reports empty.
    /// </summary>
    public readonly int[] Counts = new int[Items.Count];
    public bool IsEmpty()
    {
        foreach (var v in Counts) if (v > 0) return false;
        return true;
    }
    public double PickupAfter;                  // unix time before which the dropper can't re-grab it
    public double ThrowerPickupAfter;           // unix time before which the thrower is blocked from it
    // In-game day stamp at spawn. NaN = unknown.
    public double SpawnDay = double.NaN;
    public int ThrowerId = -1;                   // player that threw this (so only they're blocked)
}
