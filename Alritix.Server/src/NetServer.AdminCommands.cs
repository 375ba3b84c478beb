/*
 * Runs the admin and moderator chat commands and the admin-panel requests, each reading its
 * arguments from the already-split `parts` array whose first element is the command word. Most
 * handlers check the argument count, call into the world, config, permission or moderation
 * objects, and then reply to the caller with `SendServerMsg`. Changes other players must see are
 * pushed with `Broadcast` or `BroadcastEdits`, and moderation actions are announced to everyone
 * through `Announce`. The panel handler `OnAdminRequest` builds the same argument arrays the chat
 * commands take and reuses those handlers. Afterwards it re-checks the caller's permissions,
 * because the action may have just changed them.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Alritix;

public partial class NetServer : IPluginNpcHost
{
    /// <summary>//structure — list, reload or save authored structures.</summary>
    void CmdStructure(Conn c, string[] parts)
    {
        // Both `list` and `reload` need only the subcommand, so the single-argument check covers
        // every branch; `save` additionally requires a name.
        if (parts.Length < 2) { SendServerMsg(c, "Usage: " + Commands.Find("structure")!.Usage); return; }
        string sub = parts[1].ToLowerInvariant();
        if (sub == "list")
        {
            var names = world.AuthoredStructureNames;
            SendServerMsg(c, names.Count == 0
                ? "No authored structures are loaded. Folder: " + world.AuthoredStructureDirectory
                : "Authored structures: " + string.Join(", ", names));
            return;
        }

        if (sub == "reload")
        {
            SendServerMsg(c, world.ReloadAuthoredStructures());
            return;
        }

        // Any subcommand other than list, reload or save falls through to here, as does `save`
        // without a name, and gets the usage text.
        if (sub != "save" || parts.Length < 3)
        { SendServerMsg(c, "Usage: " + Commands.Find("structure")!.Usage); return; }

        // Rarity defaults to 2 when no fourth argument is given; a non-numeric or out-of-range
        // value (e.g. 0 or 20000) aborts before anything is saved.
        int rarity = 2;
        if (parts.Length >= 4 && (!int.TryParse(parts[3], out rarity) || rarity < 1 || rarity > 10000)) { SendServerMsg(c, "Rarity must be an integer from 1 to 10000 (1 = every region)."); return; }
        // The caller's edit selection supplies the region, and the success or failure text comes
        // back through `msg`.
        world.SaveAuthoredStructure(c.Edit, parts[2], rarity, out string msg);
        SendServerMsg(c, msg);
    }

    /// <summary>Reload server.cfg, permissions.cfg, plugins, and structures.</summary>
    void CmdReload(Conn c)
    {
        try
        {
            // The file is parsed into a separate object first, so if loading throws, the catch
            // reports it and the live config is never partly overwritten.
            var fresh = Config.Load(configPath);
            config.CopyFrom(fresh);
            // Game rules are reapplied and rebroadcast only after `CopyFrom`, so clients receive
            // the newly loaded values.
            ApplyGameRules();
            BroadcastGameRules();
            perms.Reload();
            // Each of the two plugin flags is true only when its own config switch is on and the
            // server role is Survival.
            string pluginMessage = plugins.Reload(
                config.CarityEnabled && config.Role == ServerRole.Survival,
                config.EvilCarityEnabled && config.Role == ServerRole.Survival);
            string structureMessage = world.ReloadAuthoredStructures();
            ConfigureWorldweaverPreload();
            SendServerMsg(c, $"{structureMessage} {pluginMessage} Reloaded server.cfg, permissions.cfg, and plugins.");
            Console.WriteLine(c.Name + " ran /reload.");
        }
        catch (Exception ex)
        {
            SendServerMsg(c, "Reload failed: " + ex.Message);
            Console.WriteLine($"[reload] {c.Name} failed: {ex}");
        }
    }

    void CmdDelete(Conn c)
    {
        // `Fill` reports every changed block through the callback; the collected list is what gets
        // sent to clients.
        var changes = new List<(int x, int y, int z, BlockType type)>();
        // On failure the error text is relayed and nothing is broadcast.
        if (!WorldEdit.Fill(world, c.Edit, BlockType.Air, (x, y, z, type) => changes.Add((x, y, z, type)),
                           out int n, out string err)) { SendServerMsg(c, err); return; }
        BroadcastEdits(changes);
        SendServerMsg(c, $"Deleted {n} blocks.");
    }

    void CmdSet(Conn c, string[] parts)
    {
        if (parts.Length < 2) { SendServerMsg(c, "Usage: //set <block>"); return; }
        // The block name is validated before any world change, so an unknown name leaves the
        // selection untouched.
        if (!Commands.ParseBlock(parts[1], out var block)) { SendServerMsg(c, "Unknown block: " + parts[1]); return; }
        var changes = new List<(int x, int y, int z, BlockType type)>();
        if (!WorldEdit.Fill(world, c.Edit, block, (x, y, z, type) => changes.Add((x, y, z, type)),
                           out int n, out string err)) { SendServerMsg(c, err); return; }
        BroadcastEdits(changes);
        SendServerMsg(c, $"Set {n} blocks to {block}.");
    }

    void CmdPortal(Conn c, string[] parts)
    {
        if (parts.Length < 2) { SendServerMsg(c, "Usage: //portal <server>"); return; }
        if (!c.Edit.HasSelection) { SendServerMsg(c, "Set //pos1 and //pos2 first."); return; }
        c.Edit.Bounds(out var lo, out var hi);   // block bounds; hi is inclusive (a max edge of 10.0 covers block 9)
        // Max edges are exclusive: X and Z add 1 to the inclusive block bound, while Y adds 2, so
        // a selection spanning Y 64..66 gives MinY 64 and MaxY 68.
        var p = new Portal
        {
            Target = parts[1],
            MinX = lo.X,
            MinY = lo.Y,
            MinZ = lo.Z,
            MaxX = hi.X + 1,
            MaxY = hi.Y + 2,
            MaxZ = hi.Z + 1
        };
        // When the config file can't be written, the portal still exists for this session, as the
        // reply text tells the caller.
        bool saved = config.AddPortal(configPath, p);
        c.NextPortalTime = totalSeconds + 3.0;   // new portal may already contain me — grace period to walk out
        string where = saved ? "saved" : "active this session only (config not writable)";
        SendServerMsg(c, $"Portal to '{p.Target}' created over the selection ({where}).");
        Console.WriteLine($"{c.Name} created portal -> '{p.Target}' [{lo.X},{lo.Y},{lo.Z}]..[{hi.X},{hi.Y},{hi.Z}] ({where}).");
    }

    void CmdSetWorldSpawn(Conn c, string[] parts)
    {
        // All three coordinates must parse; if any is missing or malformed, the caller's current
        // position is used instead, with no error message.
        Vector3 spawn;
        if (parts.Length >= 4
            && float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x)
            && float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float y)
            && float.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z))
            spawn = new Vector3(x, y, z);
        else
            spawn = c.Pos;
        world.SetWorldSpawn(spawn);
        // Only persistent servers write the world to disk at once; otherwise the new spawn lasts
        // until the next save.
        if (config.Persistent) SaveWorld();
        SendServerMsg(c, $"World spawn set to ({spawn.X:0.0}, {spawn.Y:0.0}, {spawn.Z:0.0}).");
        Console.WriteLine($"{c.Name} set world spawn to ({spawn.X:0.0},{spawn.Y:0.0},{spawn.Z:0.0}).");
    }

    void CmdTp(Conn c, string[] parts)
    {
        // Invariant culture makes "12.5" parse the same way whatever the host's locale is.
        if (parts.Length < 4
            || !float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x)
            || !float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float y)
            || !float.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z))
        { SendServerMsg(c, "Usage: " + Commands.Find("tp")!.Usage); return; }
        Vector3 p = new Vector3(x, y, z);
        // `NumberStyles.Float` accepts "NaN" and "Infinity", so finiteness is checked separately;
        // the border test covers only X and Z, and Y is left unbounded.
        if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z) || !WorldBorder.Contains(x, z)) { SendServerMsg(c, $"Coordinates must be within the world border (±{29999984:N0})."); return; }
        // The player is released from any boat and unseated before moving, so the move doesn't
        // leave them attached to something at the old spot.
        ReleaseBoat(c, null);
        c.Pos = p;
        c.Seated = false;
        // Persist the teleport position so a disconnect doesn't revert to the pre-teleport spot.
        if (c.Idn != null) { c.Idn.HasPos = true; c.Idn.PosX = p.X; c.Idn.PosY = p.Y; c.Idn.PosZ = p.Z; }
        SendTeleport(c, p);
        SendServerMsg(c, $"Teleported to ({p.X:0.0}, {p.Y:0.0}, {p.Z:0.0}).");
        Console.WriteLine($"{c.Name} teleported to ({p.X:0.0},{p.Y:0.0},{p.Z:0.0}).");
    }

    void SendTeleport(Conn c, Vector3 p)
    {
        ReleaseEaglePassenger(c);   // a teleport re-places the player; never snap them back with the eagle.
        // The frame is tagged with byte 62 and carries the three coordinates as floats.
        Send(c, Net.Frame(w => { w.Write((byte)62); w.Write(p.X); w.Write(p.Y); w.Write(p.Z); }));
    }

    void CmdLoadChunk(Conn c, string[] parts)
    {
        int cx, cz;
        // With two integer arguments, the chunk is named explicitly and an already loaded chunk is
        // refused; otherwise the chunk the caller is aiming at is used.
        if (parts.Length >= 3 && int.TryParse(parts[1], out cx) && int.TryParse(parts[2], out cz))
        {
            if (world.GetChunk(cx, cz) != null) { SendServerMsg(c, $"Chunk ({cx},{cz}) is already loaded."); return; }
        }
        else
        {
            if (!AimedMissingChunk(c, out cx, out cz)) { SendServerMsg(c, "You're not looking at any ungenerated space within range."); return; }
        }

        EnsureChunkLoaded(cx, cz);
        var target = world.GetChunk(cx, cz);
        // `Sent.Add` returns false when the chunk was already sent to this client, which prevents
        // a duplicate send.
        if (target != null && c.Sent.Add((cx, cz))) SendChunk(c, target);
        SendServerMsg(c, $"Generated chunk ({cx},{cz}).");
        Console.WriteLine($"{c.Name} loaded chunk ({cx},{cz}).");
    }

    void CmdSaveMap(Conn c, string[] parts)
    {
        // Path precedence: an explicit argument, then the configured map file, then the default
        // `SavePath`.
        string path = parts.Length >= 2 ? parts[1]
                      : !string.IsNullOrEmpty(config.MapFile) ? config.MapFile
                      : SavePath;
        int saved = 0;
        // The chunk count is taken by enumerating the world before saving, so the message reports
        // how many chunks existed when the command ran.
        foreach (var _ in world.AllChunks()) saved++;
        if (SaveWorld(path))
        {
            SendServerMsg(c, $"Saved {saved} chunks to {path}.");
            Console.WriteLine($"{c.Name} saved the map to {path} ({saved} chunks).");
        }
        else
        {
            SendServerMsg(c, "Save failed — is " + path + " on a writable volume?");
        }
    }

    /// <summary>Walk where the player is facing until we hit a not-yet-generated position.</summary>
    bool AimedMissingChunk(Conn c, out int cx, out int cz)
    {
        // The ray starts at eye height, 1.62 above the feet.
        Vector3 eye = c.Pos + new Vector3(0, 1.62f, 0);
        // Unit direction from yaw and pitch: pitch 0 with yaw 0 gives (0, 0, 1), and pitch π/2
        // points straight up.
        Vector3 look = new Vector3((float)(Math.Cos(c.Pitch) * Math.Sin(c.Yaw)), (float)Math.Sin(c.Pitch), (float)(Math.Cos(c.Pitch) * Math.Cos(c.Yaw)));
        // Samples at d = 2, 6, 10, … 158 (40 steps of 4), so the check reaches about 158 units and
        // returns the first chunk with no loaded data.
        for (float d = 2.0f; d <= 160f; d += 4f)
        {
            var p = eye + look * d;
            (cx, cz) = world.ChunkOf(p.X, p.Z);
            if (world.GetChunk(cx, cz) == null) return true;
        }
        // The out values are zeroed only so they are assigned; callers must check the return
        // value.
        cx = cz = 0;
        return false;
    }

    void CmdServer(Conn c, string[] parts)
    {
        if (parts.Length < 2) { SendServerMsg(c, "Usage: /server <name>"); return; }
        string target = parts[1];
        // The name is sent to the client as given; the server does not check whether that server
        // exists.
        SendTransfer(c, target);
        SendServerMsg(c, "Requesting transfer to '" + target + "'…");
        Console.WriteLine(c.Name + " requested transfer to '" + target + "'.");
    }

    void SendTransfer(Conn c, string serverName)
    {
        Send(c, Net.Frame(w =>
        {
            // Frame byte 47 is followed by the server name encoded with `ConnectionControlCodec`.
            w.Write((byte)47);
            ConnectionControlCodec.WriteText(w, serverName);
        }));
    }

    // ---- moderation ---------------------------------------------------------

    /// <summary>Resolve a target by name: prefer an online player, else a known (uid-bearing) identity.</summary>
    bool ResolvePlayer(string name, out string uid, out string display, out Conn? online)
    {
        // Matching ignores case and the first match wins; online joined players are searched
        // before stored identities, so `online` is non-null only when the player is connected.
        foreach (var c in conns.Values)
            if (c.Alive && c.Joined && c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            { uid = c.Uid; display = c.Name; online = c; return true; }
        foreach (var id in identities.Values)
            if (id.Name != null && id.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            { uid = id.Uid; display = id.Name; online = null; return true; }
        uid = null; display = null; online = null; return false;
    }

    /// <summary>Server admins aren't moderation targets; you can't moderate yourself.</summary>
    bool CanModerate(Conn c, string targetName)
    {
        // Callers pass the resolved display name, so self-detection also works when the typed name
        // differs in case.
        if (targetName.Equals(c.Name, StringComparison.OrdinalIgnoreCase))
        { SendServerMsg(c, "You can't moderate yourself."); return false; }
        // The admin check uses `HasAll` on both sides: a target with every permission can be
        // moderated only by someone who also has every permission.
        if (perms.HasAll(targetName) && !perms.HasAll(c.Name))
        { SendServerMsg(c, "You can't moderate an admin."); return false; }
        return true;
    }

    /// <summary>
    /// Joins the remaining words into a free-text reason, giving "" when no words follow; for `ban
    /// bob griefing again` with start 2 it yields "griefing again".
    /// </summary>
    static string JoinFrom(string[] parts, int start) =>
        start < parts.Length ? string.Join(" ", parts, start, parts.Length - start) : "";
    static string ReasonSuffix(string r) => string.IsNullOrEmpty(r) ? "" : " Reason: " + r;

    void Announce(string msg)
    {
        // The message goes to every connection in a frame tagged 18 and is also logged with a
        // "[mod]" prefix.
        Broadcast(Net.Frame(w => { w.Write((byte)18); w.Write(msg); }));
        Console.WriteLine("[mod] " + msg);
    }

    void CmdKick(Conn c, string[] parts)
    {
        if (parts.Length < 2) { SendServerMsg(c, "Usage: " + Commands.Find("kick")!.Usage); return; }
        // An identity found only among stored identities leaves `online` null, which counts as not
        // online here, since there is no connection to kick.
        if (!ResolvePlayer(parts[1], out string _, out string display, out Conn? online) || online == null)
        { SendServerMsg(c, "Player '" + parts[1] + "' is not online."); return; }
        if (!CanModerate(c, display)) return;
        string reason = JoinFrom(parts, 2);
        // The notice is queued before the connection is marked dead and removed.
        SendServerMsg(online, "You were kicked by " + c.Name + "." + ReasonSuffix(reason));
        online.Alive = false;                       // disconnect on next poll
        RemovePlayer(online);
        Announce($"{display} was kicked by {c.Name}.{ReasonSuffix(reason)}");
    }

    void CmdBan(Conn c, string[] parts)
    {
        if (parts.Length < 2) { SendServerMsg(c, "Usage: " + Commands.Find("ban")!.Usage); return; }
        if (!ResolvePlayer(parts[1], out string uid, out string display, out Conn? online))
        { SendServerMsg(c, "Unknown player '" + parts[1] + "'."); return; }
        if (!CanModerate(c, display)) return;
        string reason = JoinFrom(parts, 2);
        // `DateTime.MaxValue` as the expiry makes the ban permanent; `CmdTimeout` uses the same
        // call with a finite expiry.
        mod.Ban(uid, display, DateTime.MaxValue, reason);
        // Offline targets are still banned by uid; only an online target is notified and
        // disconnected.
        if (online != null) { SendServerMsg(online, "You were banned by " + c.Name + "." + ReasonSuffix(reason)); online.Alive = false; RemovePlayer(online); }
        Announce($"{display} was banned by {c.Name}.{ReasonSuffix(reason)}");
    }

    void CmdTimeout(Conn c, string[] parts)
    {
        // Minutes must be a positive integer; the reason starts after it, at index 3.
        if (parts.Length < 3 || !int.TryParse(parts[2], out int minutes) || minutes <= 0)
        { SendServerMsg(c, "Usage: " + Commands.Find("timeout")!.Usage); return; }
        if (!ResolvePlayer(parts[1], out string uid, out string display, out Conn? online))
        { SendServerMsg(c, "Unknown player '" + parts[1] + "'."); return; }
        if (!CanModerate(c, display)) return;
        string reason = JoinFrom(parts, 3);
        // The expiry is computed in UTC, e.g. a timeout of 30 at 14:00 UTC lasts until 14:30 UTC.
        mod.Ban(uid, display, DateTime.UtcNow.AddMinutes(minutes), reason);
        if (online != null) { SendServerMsg(online, $"You were timed out for {minutes} min by " + c.Name + "." + ReasonSuffix(reason)); online.Alive = false; RemovePlayer(online); }
        Announce($"{display} was timed out for {minutes} min by {c.Name}.{ReasonSuffix(reason)}");
    }

    void CmdSilence(Conn c, string[] parts)
    {
        if (parts.Length < 2) { SendServerMsg(c, "Usage: " + Commands.Find("silence")!.Usage); return; }
        if (!ResolvePlayer(parts[1], out string uid, out string display, out Conn? online))
        { SendServerMsg(c, "Unknown player '" + parts[1] + "'."); return; }
        if (!CanModerate(c, display)) return;
        // optional minutes before the reason: "//silence name [minutes] [reason...]"
        int minutes = 0; int reasonStart = 2;
        // A non-positive number is reset to 0 and stays part of the reason, so the silence is
        // indefinite.
        if (parts.Length >= 3 && int.TryParse(parts[2], out minutes) && minutes > 0) reasonStart = 3; else minutes = 0;
        var until = minutes > 0 ? DateTime.UtcNow.AddMinutes(minutes) : DateTime.MaxValue;
        string reason = JoinFrom(parts, reasonStart);
        // Unlike a ban, silencing never disconnects the player; an online player only gets a
        // notice.
        mod.Silence(uid, display, until, reason);
        string how = minutes > 0 ? $"for {minutes} min" : "indefinitely";
        if (online != null) SendServerMsg(online, $"You were silenced {how} by {c.Name}." + ReasonSuffix(reason));
        Announce($"{display} was silenced {how} by {c.Name}.{ReasonSuffix(reason)}");
    }

    void CmdPardon(Conn c, string[] parts)
    {
        if (parts.Length < 2) { SendServerMsg(c, "Usage: " + Commands.Find("pardon")!.Usage); return; }
        // The ban list is searched by name first, so a banned player with no known identity can
        // still be pardoned; `ResolvePlayer` is the fallback.
        string? uid = mod.BannedUidByName(parts[1]);
        if (uid == null && ResolvePlayer(parts[1], out var known, out _, out _)) uid = known;
        // The reply reports "not banned" both when no uid was found and when `Pardon` returns
        // false.
        SendServerMsg(c, uid != null && mod.Pardon(uid) ? "Pardoned " + parts[1] + "." : "'" + parts[1] + "' is not banned.");
    }

    void CmdUnsilence(Conn c, string[] parts)
    {
        if (parts.Length < 2) { SendServerMsg(c, "Usage: " + Commands.Find("unsilence")!.Usage); return; }
        string? uid = mod.SilencedUidByName(parts[1]);
        // Same lookup order as `CmdPardon`, applied to the silence list.
        if (uid == null && ResolvePlayer(parts[1], out var known, out _, out _)) uid = known;
        SendServerMsg(c, uid != null && mod.Unsilence(uid) ? "Un-silenced " + parts[1] + "." : "'" + parts[1] + "' is not silenced.");
    }

    void CmdHelp(Conn c)
    {
        SendServerMsg(c, "--- Commands ---");
        // Built-in commands are listed only when the caller holds their permission node; plugin
        // commands are filtered by the plugin host for that name.
        foreach (CommandInfo command in Commands.All)
            if (perms.Has(c.Name, command.Node))
                SendServerMsg(c, command.Usage + "  -  " + command.Desc);
        foreach (CommandInfo command in plugins.GetHelpCommands(c.Name))
            SendServerMsg(c, command.Usage + "  -  " + command.Desc);
    }

    void CmdList(Conn c)
    {
        var names = new List<string>();
        // Only connections that are both alive and joined count, so players still connecting or
        // already kicked are left out.
        foreach (var o in conns.Values) if (o.Alive && o.Joined) names.Add(o.Name);
        SendServerMsg(c, $"Online ({names.Count}): " + string.Join(", ", names));
    }

    void CmdGameRule(Conn c, string[] p)
    {
        // One argument lists every rule, two show a single rule, and three or more set a rule,
        // ignoring any extra words.
        if (p.Length == 1)
        {
            SendServerMsg(c, "--- Game rules ---");
            foreach (var d in GameRuleSet.Definitions)
                SendServerMsg(c, $"{d.Name} = {config.GameRules.Get(d.Name)}");
            return;
        }
        if (p.Length == 2)
        {
            if (config.GameRules.TryGet(p[1], out var n, out var v))
                SendServerMsg(c, $"{n} = {v}");
            else
                SendServerMsg(c, $"Unknown gamerule: {p[1]}");
            return;
        }

        if (!config.GameRules.TrySet(p[1], p[2], out var name, out var error))
        {
            SendServerMsg(c, error);
            return;
        }

        // Rules are applied on the server before broadcasting, so the reply and the clients both
        // reflect the value now in effect.
        ApplyGameRules();
        BroadcastGameRules();
        SendServerMsg(c, $"{name} = {config.GameRules.Get(name)}");
    }

    void CmdGamemode(Conn c, string[] p)
    {
        if (p.Length < 2) { SendServerMsg(c, "Usage: " + Commands.Find("gamemode")!.Usage); return; }
        var mode = Commands.ParseMode(p[1]);
        if (mode == null) { SendServerMsg(c, "Unknown game mode: " + p[1]); return; }
        // The command changes only the caller's own mode; the frame tagged 22 tells that client
        // its new mode.
        c.Mode = (int)mode.Value;
        Send(c, Net.Frame(w => { w.Write((byte)22); w.Write((byte)mode.Value); }));
        SendServerMsg(c, $"Game mode set to {mode.Value}");
    }

    /// <summary>A client asked to change its own mode (the <c>/gamemode</c> command).</summary>
    void OnSetMode(Conn c, byte requested)
    {
        // Without permission, the current mode is sent back so the client returns to the mode the
        // server holds.
        if (!perms.Has(c.Name, "gamemode"))
        {
            SendServerMsg(c, "You don't have permission to change game modes.");
            Send(c, Net.Frame(w => { w.Write((byte)22); w.Write((byte)c.Mode); }));
            return;
        }
        // Values above 3 are ignored with no reply, so the client keeps whatever mode it showed.
        if (requested > 3) return;
        c.Mode = requested;
        Send(c, Net.Frame(w => { w.Write((byte)22); w.Write(requested); }));
    }

    void CmdWeather(Conn c, string[] p)
    {
        if (p.Length < 2) { SendServerMsg(c, "Usage: " + Commands.Find("weather")!.Usage); return; }
        var kind = Commands.ParseWeather(p[1]);
        if (kind == null) { SendServerMsg(c, "Unknown weather: " + p[1]); return; }
        // Clear weather gets intensity 0 and every other kind 0.85; the current `totalSeconds` is
        // passed along with them.
        float intensity = kind == WeatherKind.Clear ? 0f : 0.85f;
        world.Weather.Set(kind.Value, intensity, totalSeconds);
        BroadcastWeather();
        SendServerMsg(c, "Weather set to " + world.Weather.DisplayName);
    }

    void CmdTime(Conn c, string[] p)
    {
        if (p.Length < 2) { SendServerMsg(c, "Usage: " + Commands.Find("time")!.Usage); return; }
        if (!Config.TryParseTimeOfDay(p[1], out float frac))
        { SendServerMsg(c, $"Unknown time: {p[1]} (try 1800, 6:30pm, noon, dusk...)"); return; }
        // The whole-day count is kept and only the fraction is replaced; with `gameDay` 12.8 and
        // "6:00am" giving 0.25, it becomes 12.25, which can move time backward within the same
        // day.
        gameDay = Math.Floor(gameDay) + frac;   // jump the time of day
        UpdateDaylight();
        // Daylight is recomputed before the new `gameDay` is broadcast to all clients in a frame
        // tagged 16.
        Broadcast(Net.Frame(w => { w.Write((byte)16); w.Write(gameDay); }));
        SendServerMsg(c, "Time set to " + p[1] + ".");
    }

    void CmdGroup(Conn c, string[] p)
    {
        // With no subcommand, the command lists groups.
        string sub = p.Length >= 2 ? p[1].ToLowerInvariant() : "list";
        switch (sub)
        {
            case "list":
                foreach (var g in perms.GroupNames) SendServerMsg(c, g + ": " + string.Join(", ", perms.NodesOf(g)));
                break;
            case "create":
                if (p.Length < 3) SendServerMsg(c, "Usage: /group create <name>");
                else SendServerMsg(c, perms.CreateGroup(p[2]) ? $"Created group '{p[2]}'." : "That group already exists.");
                break;
            case "delete":
                if (p.Length < 3) SendServerMsg(c, "Usage: /group delete <name>");
                else SendServerMsg(c, perms.DeleteGroup(p[2]) ? $"Deleted group '{p[2]}'." : "Can't delete that group.");
                break;
            case "addperm":
                if (p.Length < 4) SendServerMsg(c, "Usage: /group addperm <group> <node>");
                else SendServerMsg(c, perms.AddNode(p[2], p[3]) ? $"Added '{p[3]}' to '{p[2]}'." : "No such group.");
                break;
            case "removeperm":
                if (p.Length < 4) SendServerMsg(c, "Usage: /group removeperm <group> <node>");
                else SendServerMsg(c, perms.RemoveNode(p[2], p[3]) ? $"Removed '{p[3]}' from '{p[2]}'." : "No such group.");
                break;
            default:
                SendServerMsg(c, "Usage: " + Commands.Find("group")!.Usage);
                break;
        }
    }

    void CmdUser(Conn c, string[] p)
    {
        if (p.Length < 4) { SendServerMsg(c, "Usage: " + Commands.Find("user")!.Usage); return; }
        string player = p[1];
        string sub = p[2].ToLowerInvariant();
        string value = p[3];
        if (sub == "group")
        {
            // The group must already exist; assigning a user to an unknown group is refused.
            if (!perms.GroupExists(value)) { SendServerMsg(c, "No such group: " + value); return; }
            perms.SetUserGroup(player, value);
            SendServerMsg(c, $"Put {player} in group '{value}'.");
        }
        else if (sub == "addperm")
        {
            // The bool result tells apart a new grant and a node the user already had directly.
            SendServerMsg(c, perms.AddUserNode(player, value) ? $"Granted '{value}' directly to {player}." : "Permission already granted.");
        }
        else if (sub == "removeperm")
        {
            SendServerMsg(c, perms.RemoveUserNode(player, value) ? $"Removed direct permission '{value}' from {player}." : "That direct permission was not set.");
        }
        else SendServerMsg(c, "Usage: " + Commands.Find("user")!.Usage);
    }

    void CmdPerms(Conn c, string[] p)
    {
        // With no argument, the caller's own group and nodes are shown.
        string who = p.Length >= 2 ? p[1] : c.Name;
        string grp = perms.GroupOf(who);
        SendServerMsg(c, $"{who} is in group '{grp}': {string.Join(", ", perms.NodesOf(grp))}; direct: {string.Join(", ", perms.UserNodesOf(who))}");
    }

    /// <summary>The client's in-game admin/mod panel requested an action. Honours the same
    /// permission nodes the matching commands use. Only serverAdmins get the admin tab.</summary>
    void OnAdminRequest(Conn c, string action, string arg1, string arg2)
    {
        // Requests from connections that have not joined are dropped without any reply.
        if (!c.Joined) return;
        bool canAdmin = perms.Has(c.Name, "permissions");
        bool canMod = perms.Has(c.Name, "ban");
        if (!canAdmin && !canMod)
        {
            SendServerMsg(c, "You don't have permission to open the admin/mod menu.");
            // The false flag in the frame tagged 56 is the "close the panel" reply.
            Send(c, Net.Frame(w => { w.Write((byte)56); w.Write(false); }));   // let the client close it
            return;
        }
        switch ((action ?? "").ToLowerInvariant())
        {
            case "ban":
                // The panel's second argument becomes the whole reason, because `JoinFrom` starts
                // at index 2.
                if (canMod) CmdBan(c, new[] { "ban", arg1, arg2 });        // "//ban name reason..."
                break;
            case "unban":
                if (canMod) CmdPardon(c, new[] { "pardon", arg1 });
                break;
            case "setgroup":
                if (canAdmin)
                {
                    // Refuses moving yourself into a group without full permissions, which would
                    // remove your own admin access.
                    if (arg1.Equals(c.Name, StringComparison.OrdinalIgnoreCase) && !perms.GroupHasAll(arg2))
                        SendServerMsg(c, "You cannot remove your own administrator access.");
                    else
                        CmdUser(c, new[] { "user", arg1, "group", arg2 });
                }
                break;
            case "creategroup":
                if (canAdmin) CmdGroup(c, new[] { "group", "create", arg1 });
                break;
            case "deletegroup":
                if (canAdmin) CmdGroup(c, new[] { "group", "delete", arg1 });
                break;
            case "groupadd":
                if (canAdmin) CmdGroup(c, new[] { "group", "addperm", arg1, arg2 });
                break;
            case "groupremove":
                if (canAdmin) CmdGroup(c, new[] { "group", "removeperm", arg1, arg2 });
                break;
            case "useradd":
                if (canAdmin) CmdUser(c, new[] { "user", arg1, "addperm", arg2 });
                break;
            case "userremove":
                if (canAdmin)
                {
                    // Removing your own direct "*" is refused only when your group doesn't already
                    // grant everything, since that grant would otherwise be your only admin
                    // access.
                    if (arg1.Equals(c.Name, StringComparison.OrdinalIgnoreCase) &&
                        arg2 == "*" && !perms.GroupHasAll(perms.GroupOf(c.Name)))
                        SendServerMsg(c, "You cannot remove your own administrator access.");
                    else
                        CmdUser(c, new[] { "user", arg1, "removeperm", arg2 });
                }
                break;
            case "refresh":
                // No action; the panel state is sent again below.
                break;                                            // just resend state
            default:
                SendServerMsg(c, "Unknown admin action.");
                // Unknown actions return without resending the panel state.
                return;
        }
        // Permissions are read again because the action may have changed the caller's own access;
        // if none remains, the panel is told to close.
        if (perms.Has(c.Name, "permissions") || perms.Has(c.Name, "ban"))
            SendAdminState(c, perms.Has(c.Name, "permissions"), perms.Has(c.Name, "ban"));
        else
            Send(c, Net.Frame(w => { w.Write((byte)56); w.Write(false); }));
    }
}
