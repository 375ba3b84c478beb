/*
 * Parses a chat line into a command name and arguments, offers it to plugins first, then routes it
 * through a fixed table of handlers after a permission check; /server and /report take an early
 * path that skips that check. Handlers cover creature spawning, world-generation jobs, player
 * reports, factions with their project boards and contracts, castle upgrades, holograms and region
 * copy, cut and paste. Each handler replies to the issuing connection or broadcasts frames to
 * everyone, and calls SaveWorld after changes to faction, contract or hologram state. Region
 * commands share the per-connection Edit state: //pos1 and //pos2 fill it, and holograms, copy,
 * cut and paste read it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;

namespace Alritix;
public partial class NetServer : IPluginNpcHost
{
    private void OnCommand(Conn c, string raw)
    {
        // Slashes are trimmed after whitespace, so //pos1 and /pos1 resolve to the same name. A
        // line of only slashes or spaces yields no parts and is ignored.
        var line = raw.Trim().TrimStart('/');
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        string cmd = parts[0].ToLowerInvariant();

        // Plugins see the command first, with the untouched raw text and the arguments after the
        // name. If one claims it, nothing below runs, so a plugin can take over a built-in name.
        if (plugins.TryExecuteCommand(cmd, ToPluginPlayer(c), raw, parts.Skip(1).ToArray(),
            reply => SendServerMsg(c, reply)))
            return;

        // `/server` is handled before normal permission dispatch so players
        // without operator rights receive a specific message rather than "Unknown".
        if (cmd == "server") { CmdServer(c, parts); return; }
        // Public reports share the same command dispatcher but deliberately
        // bypass operator permissions.
        if (cmd == "report") { CmdReport(c, parts); return; }

        // Only names in the command table reach the permission check and the switch, and the table
        // entry supplies the permission node checked below.
        var info = Commands.Find(cmd);
        if (info == null) { SendServerMsg(c, "Unknown command: /" + cmd + ". Try /help"); return; }

        // Hold the wand (item 18) to use //pos1 and //pos2 like every other
        // command — no permission check, since holding *is* the permission.
        bool wandPos = (cmd == "pos1" || cmd == "pos2") && c.Held == ItemType.WoodAxe;
        if (!wandPos && !perms.Has(c.Name, info.Node))
        { SendServerMsg(c, "You don't have permission to use /" + cmd + "."); return; }
        // When the rule is on, every command that passed the check is logged, except those whose
        // node is help. The logged text is the line after slashes were trimmed.
        if (config.GameRules.LogAdminCommands && info.Node != "help")
            Console.WriteLine("[command] " + c.Name + ": /" + line);

        switch (cmd)
        {
            case "help": CmdHelp(c); break;
            case "list": CmdList(c); break;
            case "market": CmdMarket(c, parts); break;
            // Example: "/ Say hi" becomes line " Say hi". TrimStart drops the space and
            // Substring(3) drops "Say", leaving "hi". Only the name's length is used, so its
            // original casing does not matter.
            case "say": CmdSay(c, line.TrimStart(' ').Substring(cmd.Length).Trim()); break;
            case "faction": CmdFaction(c, parts); break;
            case "castle": CmdCastle(c, parts); break;
            case "gamerule": CmdGameRule(c, parts); break;
            case "gamemode": CmdGamemode(c, parts); break;
            case "weather": CmdWeather(c, parts); break;
            case "time": CmdTime(c, parts); break;
            case "spawn": CmdSpawn(c, parts); break;
            case "group": CmdGroup(c, parts); break;
            case "user": CmdUser(c, parts); break;
            case "perms": CmdPerms(c, parts); break;
            case "kick": CmdKick(c, parts); break;
            case "ban": CmdBan(c, parts); break;
            case "pardon": CmdPardon(c, parts); break;
            case "timeout": CmdTimeout(c, parts); break;
            case "silence": CmdSilence(c, parts); break;
            case "unsilence": CmdUnsilence(c, parts); break;
            case "reload": CmdReload(c); break;
            case "pos1": CmdPos(c, 1); break;
            case "pos2": CmdPos(c, 2); break;
            case "hologram": CmdHologram(c, parts); break;
            case "copy": CmdCopy(c); break;
            case "cut": CmdCut(c); break;
            case "paste": CmdPaste(c); break;
            case "structure": CmdStructure(c, parts); break;
            case "delete": CmdDelete(c); break;
            case "set": CmdSet(c, parts); break;
            case "portal": CmdPortal(c, parts); break;
            case "setworldspawn": CmdSetWorldSpawn(c, parts); break;
            case "tp": CmdTp(c, parts); break;
            case "loadchunk": CmdLoadChunk(c, parts); break;
            case "savemap": CmdSaveMap(c, parts); break;
            case "worldweaver": CmdWorldweaver(c, parts); break;
        }
    }

    private void CmdSay(Conn c, string message)
    {
        // Empty text, more than 200 characters, or any control character such as a newline is
        // rejected, so the broadcast stays one line.
        if (message.Length == 0 || message.Length > 200 || message.Any(char.IsControl))
        {
            SendServerMsg(c, "Usage: /say <message> (one line, up to 200 characters)");
            return;
        }
        PluginBroadcast("[Server] " + message);
    }

    private void CmdSpawn(Conn c, string[] parts)
    {
        if (parts.Length < 2)
        {
            SendServerMsg(c, "Usage: " + Commands.Find("spawn")!.Usage + "  (/spawn list)");
            return;
        }
        if (parts[1].Equals("list", StringComparison.OrdinalIgnoreCase))
        {
            // The list prints a count header, then the name lines produced by the spawner.
            SendServerMsg(c, $"--- {MobInspectionSpawner.Targets.Count} spawnable creatures ---");
            foreach (var line in MobInspectionSpawner.NameLines(96)) SendServerMsg(c, line);
            return;
        }

        var target = MobInspectionSpawner.Find(parts[1]);
        if (target is null)
        {
            SendServerMsg(c, "Unknown creature. Usage: " + Commands.Find("spawn")!.Usage + "  (/spawn list)");
            return;
        }

        // Six blocks is far enough for the camera to keep the body in view.
        Vector3 ahead = new((float)Math.Sin(c.Yaw), 0, (float)Math.Cos(c.Yaw));
        // Yaw is used as a heading in the XZ plane, with sin on X and cos on Z, so yaw 0 faces +Z.
        // Pitch is ignored, so the point stays level.
        Vector3 desired = c.Pos + ahead * 6f;
        // Flooring picks the column even for negative coordinates; for example a desired X of -3.2
        // floors to -4, where a plain cast would give -3.
        int x = (int)Math.Floor(desired.X), z = (int)Math.Floor(desired.Z);
        // The creature is centred in its column at .5 and set at that column's surface height, not
        // at the player's height.
        var position = new Vector3(x + .5f, (float)world.GetSurfaceHeight(x, z), z + .5f);
        if (!MobInspectionSpawner.TrySpawn(mobs, world, target, position, x, z))
        {
            // A target-specific requirement text, when present, replaces the generic placement
            // failure message.
            SendServerMsg(c, target.Requirement ?? $"Couldn't place {target.Label} there.");
            return;
        }
        SendServerMsg(c, target.Note is null ? $"Spawned {target.Label} 6 blocks ahead." :
            $"Spawned {target.Label} 6 blocks ahead — {target.Note}");
    }

    private void CmdWorldweaver(Conn c, string[] parts)
    {
        // With no subcommand, or with status, it prints contributor and job counts, chunk preload
        // progress and the cache directory.
        if (parts.Length < 2 || parts[1].Equals("status", StringComparison.OrdinalIgnoreCase))
        {
            SendServerMsg(c,
                $"Worldweaver: {worldweaver.ContributorCount} compatible contributor(s), " +
                $"{worldweaver.PendingJobCount} pending job(s), preload {worldweaverPreloadCompletedChunks}/{worldweaverPreloadTotalChunks} full chunks {(worldweaverPreloadComplete ? "ready" : "building")}. Cache: {worldweaverCacheDirectory}");
            return;
        }
        // Anything other than tile followed by two integer coordinates falls through to the usage
        // message.
        if (!parts[1].Equals("tile", StringComparison.OrdinalIgnoreCase) || parts.Length < 4 ||
            !int.TryParse(parts[2], out int tileX) || !int.TryParse(parts[3], out int tileZ))
        {
            SendServerMsg(c, "Usage: /worldweaver <status|tile <x> <z>>");
            return;
        }
        // The job is tied to the configured seed and the current model revision, along with the
        // tile coordinates.
        var job = worldweaver.Enqueue(config.Seed, tileX, tileZ, WorldweaverCodec.CurrentTileSize, WorldweaverCodec.CurrentTileSchema, worldweaverModelRevision);
        SendServerMsg(c,
            $"Queued Worldweaver job {job.JobId}: tile ({tileX},{tileZ}), " +
            $"quorum {worldweaver.Quorum}. It will wait for two independent contributors.");
    }

    private void CmdReport(Conn c, string[] parts)
    {
        // Without the authorization link, both report types are refused before any arguments are
        // parsed.
        if (serverAuthorization is null)
        {
            SendServerMsg(c, "Central reporting is available only on an authorized community server.");
            return;
        }
        // Three parts is the minimum for either form. A player report needs a fourth part for its
        // reason, which is checked below.
        if (parts.Length < 3)
        {
            SendServerMsg(c, "Usage: /report player <name> <reason> or /report server <reason>");
            return;
        }

        string type = parts[1].ToLowerInvariant();
        string target = "";
        string targetHash = "";
        string reason;
        if (type == "player")
        {
            if (parts.Length < 4)
            {
                SendServerMsg(c, "Usage: /report player <name> <reason>");
                return;
            }
            // Resolution fills the target uid and the second value passed on with the report. A
            // name that cannot be resolved stops the report.
            if (!ResolvePlayer(parts[2], out target, out targetHash, out Conn? targetConnection))
            {
                SendServerMsg(c, "That player must have joined this server before.");
                return;
            }
            // Self-reports are caught by comparing the resolved uid with the reporter's own uid.
            if (target == c.Uid)
            {
                SendServerMsg(c, "You cannot report yourself.");
                return;
            }
            // The reason is every word after the name, and a player report is submitted under the
            // type chat.
            reason = string.Join(' ', parts.Skip(3));
            type = "chat";
        }
        else if (type == "server")
        {
            // Server reports leave target and targetHash empty and take every word after the type
            // as the reason.
            reason = string.Join(' ', parts.Skip(2));
        }
        else
        {
            SendServerMsg(c, "Report type must be player or server.");
            return;
        }

        // The length check applies to the joined reason, so "/report server bad" (3 characters) is
        // refused.
        if (reason.Length < 5)
        {
            SendServerMsg(c, "Please provide a short reason for the report.");
            return;
        }

        List<ReportChatLine> context;
        // Up to the last 12 chat lines are copied under the chat lock, so the report carries a
        // fixed snapshot even while new chat arrives.
        lock (reportChatLock) context = [.. reportChat.TakeLast(12)];
        // On failure, the same out value carries the text shown to the reporter instead of a case
        // id.
        if (serverAuthorization.SubmitReport(c.Uid, c.Name, target, targetHash, type, reason, context,
            out string reportId))
            SendServerMsg(c, "Report submitted for human review. Case: " + reportId);
        else
            SendServerMsg(c, "The report could not be submitted: " + reportId);
    }

    private void CmdFaction(Conn c, string[] parts)
    {
        // Every faction subcommand, including contracts and board, is refused while factions are
        // off.
        if (!config.Factions) { SendServerMsg(c, "Factions are disabled on this server."); return; }
        // Bare /faction behaves as info and shows the tag, name, member count and the caller's
        // role.
        if (parts.Length < 2 || parts[1].Equals("info", StringComparison.OrdinalIgnoreCase))
        {
            var f = factions.For(c.Uid);
            SendServerMsg(c, f is null ? "You are not in a faction. Use /faction create <tag> <name>." :
                $"[{f.Tag}] {f.Name} - {f.Members.Count} member(s); your role: {factions.RoleOf(c.Uid)}.");
            return;
        }
        string sub = parts[1].ToLowerInvariant();
        if (sub == "create")
        {
            if (parts.Length < 4) { SendServerMsg(c, "Usage: /faction create <tag> <name>"); return; }
            // The name is every word after the tag, so it may contain spaces. The tag is
            // upper-cased only in the announcement.
            string name = string.Join(' ', parts.Skip(3));
            if (!factions.Create(c.Uid, name, parts[2], out string error)) { SendServerMsg(c, error); return; }
            Announce($"{c.Name} founded [{parts[2].ToUpperInvariant()}] {name}.");
            // Each membership change is saved before the new faction state is sent to players.
            SaveWorld();
            SendFactionStates();
        }
        else if (sub == "invite")
        {
            if (parts.Length < 3 || !ResolvePlayer(parts[2], out string invitee, out string inviteeName, out Conn? target))
            { SendServerMsg(c, "That player must have joined this server before."); return; }
            if (!factions.Invite(c.Uid, invitee, out string error)) { SendServerMsg(c, error); return; }
            SendServerMsg(c, "Invited " + inviteeName + " to your faction.");
            // An online invitee is told and gets a refreshed management panel. Offline invitees
            // get no message here.
            if (target is not null)
            {
                SendServerMsg(target, c.Name + " invited you to " + factions.For(c.Uid)!.Name + ". Use /faction accept.");
                SendFactionManagement(target);
            }
        }
        else if (sub == "accept")
        {
            // An id given with the command must match the pending invitation's id. A missing or
            // different invitation resends the panel instead of accepting, so an accept aimed at
            // an older invitation does not join a newer one. Without an id, Accept runs directly.
            if (parts.Length > 2 && (!int.TryParse(parts[2], out int invitationId) || factions.PendingInvitation(c.Uid)?.Id != invitationId))
            {
                SendServerMsg(c, "Your faction invitation has changed.");
                SendFactionManagement(c);
                return;
            }
            if (!factions.Accept(c.Uid, out Faction? faction, out string error)) { SendServerMsg(c, error); return; }
            Announce($"{c.Name} joined [{faction!.Tag}] {faction.Name}.");
            SaveWorld();
            SendFactionStates();
        }
        else if (sub == "ally")
        {
            if (parts.Length < 3 || !ResolvePlayer(parts[2], out string otherUid, out string otherPlayer, out Conn? otherPlayerConnection))
            { SendServerMsg(c, "Name a player in the other faction."); return; }
            // A non-empty error means nothing changed. Otherwise completed tells whether this
            // proposal formed the alliance or only recorded an offer.
            bool completed = factions.ProposeAlliance(c.Uid, otherUid, out Faction other, out string allianceError);
            if (!string.IsNullOrEmpty(allianceError)) { SendServerMsg(c, allianceError); return; }
            if (completed)
            {
                Announce($"{factions.For(c.Uid)!.Name} and {other.Name} are now allied.");
                SaveWorld();
                SendFactionStates();
            }
            else
            {
                SendServerMsg(c, $"Alliance proposed to {other.Name}. Their leader can reciprocate with /faction ally {c.Name}.");
                // The other faction is reached only through the named player's connection, and
                // only if that player is online.
                if (otherPlayerConnection is not null) SendServerMsg(otherPlayerConnection, $"{factions.For(c.Uid)!.Name} proposed an alliance with your faction.");
            }
        }
        else if (sub == "leave")
        {
            // The faction is looked up before Leave, so its name is still at hand for the
            // announcement.
            var faction = factions.For(c.Uid);
            if (!factions.Leave(c.Uid, out string error)) { SendServerMsg(c, error); return; }
            Announce($"{c.Name} left {faction!.Name}.");
            SaveWorld();
            SendFactionStates();
        }
        else if (sub is "contracts" or "contract")
            CmdFactionContracts(c, parts);
        else if (sub == "board") CmdFactionBoard(c, parts);
        else SendServerMsg(c, "Usage: " + Commands.Find("faction")!.Usage);
    }

    private void CmdFactionBoard(Conn c, string[] parts)
    {
        void Reply(string message) => SendServerMsg(c, message);

        var faction = factions.For(c.Uid);
        if (faction is null) { Reply("Join a faction to use its project board."); return; }
        // A missing action defaults to list. The view action sends the structured board frame
        // instead of chat lines.
        string action = parts.Length > 2 ? parts[2].ToLowerInvariant() : "list";
        if (action == "view") { SendProjectBoard(c, faction); return; }
        if (action == "list")
        {
            // Pages hold four projects, rounded up, with a minimum of one page. For example, 9
            // projects give (9+3)/4 = 3 pages, and none gives 1.
            int pages = Math.Max(1, (faction.Projects.Count + 3) / 4), page = 1;
            // An explicit page must parse and lie within 1..pages. Without one, page stays 1.
            if (parts.Length > 3 && (!int.TryParse(parts[3], out page) || page < 1 || page > pages))
            { Reply($"Choose a board page from 1 to {pages}."); return; }
            Reply($"[{faction.Tag}] Project board ({page}/{pages})");
            if (faction.Projects.Count == 0) Reply("No projects have been posted yet.");
            // Open projects come first, newest id first within each group, matching
            // SendProjectBoard. Page 2 of 9 projects shows the fifth to eighth.
            foreach (var project in faction.Projects.OrderBy(p => p.Complete).ThenByDescending(p => p.Id).Skip((page - 1) * 4).Take(4))
            {
                // Stone projects always show their counts, even when complete. Other projects show
                // Complete or Open.
                string state = project.StoneTarget > 0 ? $"{project.StoneDelivered}/{project.StoneTarget} stone" :
                    project.Complete ? "Complete" : "Open";
                Reply($"#{project.Id} [{state}] {project.Title}");
                if (project.Update.Length > 0) Reply("  " + project.Update);
            }
            Reply("Use /faction board help for project commands.");
            return;
        }
        if (action == "help")
        {
            Reply("/faction board list [page] · /faction board post <title>");
            Reply("/faction board stone <target> · /faction board deliver <id> [amount]");
            Reply("/faction board update <id> <note> · /faction board done <id> · /faction board remove <id>");
            return;
        }
        if (action is "post" or "stone")
        {
            int stoneTarget = 0;
            // The stone action takes exactly one positive number. The post action takes the rest
            // of the line as its title, and no title check happens here.
            if (action == "stone" && (parts.Length != 4 || !int.TryParse(parts[3], out stoneTarget) || stoneTarget <= 0))
            { Reply("Usage: /faction board stone <positive target>"); return; }
            // A stone project's title is generated; for example, target 64 gives "Bring 64 stone".
            string title = stoneTarget > 0 ? $"Bring {stoneTarget} stone" : string.Join(' ', parts.Skip(3));
            if (factions.PostProject(c.Uid, title, stoneTarget, out FactionProject? projectResult, out string postError))
            { SendProjectBoard(c, faction); Reply($"Posted project #{projectResult!.Id}: {projectResult.Title}"); }
            else Reply(postError);
            return;
        }
        // Only these four actions take a project id. Any other word gets the help hint.
        if (action is not ("update" or "done" or "deliver" or "remove")) { Reply("Use /faction board help for project commands."); return; }
        if (parts.Length < 4 || !int.TryParse(parts[3], out int projectId)) { Reply("Specify a project ID from /faction board."); return; }
        var project2 = faction.Projects.Find(p => p.Id == projectId);
        if (project2 is null) { Reply("That project is not on your faction's board."); return; }
        if (action == "remove")
        {
            // Removal is allowed to the author, with uids compared case-insensitively, or to
            // anyone whose role is not Member.
            if (!string.Equals(c.Uid, project2.AuthorUid, StringComparison.OrdinalIgnoreCase) && factions.RoleOf(c.Uid) == FactionRole.Member)
            { Reply("Only the author, an officer, or the leader can remove this project."); return; }
            faction.Projects.Remove(project2); SendProjectBoard(c, faction); Reply($"Removed project #{projectId}."); return;
        }
        // Completed projects can still be removed, but not updated, completed again or delivered
        // to.
        if (project2.Complete) { Reply("That project is already complete."); return; }
        if (action == "update")
        {
            string note = string.Join(' ', parts.Skip(4));
            // Notes are 1 to 100 characters with no control characters. Each is stored with the
            // caller's name in front and replaces any earlier note.
            if (note.Length == 0 || note.Length > 100 || note.Any(char.IsControl))
            { Reply("Use 1–100 characters of plain text for a progress note."); return; }
            project2.Update = c.Name + ": " + note;
            SendProjectBoard(c, faction); Reply($"Updated project #{projectId}."); return;
        }
        if (action == "done")
        {
            // Stone projects complete only through deliver, which keeps Complete tied to the
            // delivered count.
            if (project2.StoneTarget > 0) { Reply("Finish stone projects with /faction board deliver <id> [amount]."); return; }
            project2.Complete = true; SendProjectBoard(c, faction); Reply($"Completed project #{projectId}."); return;
        }
        if (project2.StoneTarget == 0) { Reply("That project does not accept stone."); return; }
        // Without an amount, requested stays at int.MaxValue, so the cap comes from inventory slot
        // 3 and the remaining target.
        int requested = int.MaxValue;
        // More than one amount, or an amount that is not a positive integer, is rejected.
        if (parts.Length > 5 || parts.Length == 5 && (!int.TryParse(parts[4], out requested) || requested <= 0))
        { Reply("Usage: /faction board deliver <id> [positive amount]"); return; }
        // Example: target 50, 40 delivered, 64 in slot 3 and no amount gives min(MaxValue, min(64,
        // 10)) = 10, and the project completes.
        int delivered = Math.Min(requested, Math.Min(c.Inventory[3], project2.StoneTarget - project2.StoneDelivered));
        if (delivered <= 0) { Reply("You have no cobblestone to deliver."); return; }
        c.Inventory[3] -= delivered; project2.StoneDelivered += delivered;
        // Complete is recomputed from the counts, which the cap above keeps from passing the
        // target.
        project2.Complete = project2.StoneDelivered == project2.StoneTarget;
        // Inventory and board are both resent, so the client shows the deducted items and the new
        // progress.
        SendInventory(c); SendProjectBoard(c, faction);
        Reply($"Delivered {delivered} stone to project #{projectId} ({project2.StoneDelivered}/{project2.StoneTarget})." +
            (project2.Complete ? " Project complete!" : ""));
    }

    private void SendProjectBoard(Conn c, Faction faction)
    {
        // The frame holds the project count, followed by each project in board order.
        Send(c, Net.Frame(w =>
        {
            w.Write(Net.FactionProjectBoard); w.Write(faction.Projects.Count);
            foreach (var p in faction.Projects.OrderBy(p => p.Complete).ThenByDescending(p => p.Id))
            {
                w.Write(p.Id); w.Write(p.Title); w.Write(p.Update);
                w.Write(p.StoneTarget); w.Write(p.StoneDelivered);
                // The last flag for each project tells the client whether this viewer may remove
                // it, using the same rule as the remove action.
                w.Write(p.Complete); w.Write(factions.RoleOf(c.Uid) != FactionRole.Member ||
                    string.Equals(c.Uid, p.AuthorUid, StringComparison.OrdinalIgnoreCase));
            }
        }));
    }

    private void CmdFactionContracts(Conn c, string[] parts)
    {
        Faction? faction = factions.For(c.Uid);
        if (faction is null)
        {
            SendServerMsg(c, "Join a faction before taking part in faction contracts.");
            return;
        }
        // Only deliver changes anything. Every other form lists the faction's contracts.
        if (parts.Length >= 3 && parts[2].Equals("deliver", StringComparison.OrdinalIgnoreCase))
        {
            FactionContract? stone = factions.Contract(c.Uid, FactionContractKind.DeliverStone);
            if (stone is null || stone.Complete)
            {
                SendServerMsg(c, "The stone contract is already complete.");
                return;
            }
            // The amount is the smaller of the remaining target and the cobblestone held. For
            // example, target 200, progress 150 and 80 held gives 50.
            int amount = Math.Min(stone.Target - stone.Progress, c.Inventory[(int)ItemType.Stone]);
            // A given amount can only lower that figure. A negative number becomes 0, and an
            // unparseable one is ignored.
            if (parts.Length >= 4 && int.TryParse(parts[3], out int requested))
                amount = Math.Min(amount, Math.Max(0, requested));
            // Zero covers an empty inventory as well as a zero or negative requested amount.
            if (amount <= 0)
            {
                SendServerMsg(c, "You have no cobblestone to deliver.");
                return;
            }
            // Items are taken before Advance. The inventory is resent and the world saved before
            // the progress broadcast.
            c.Inventory[(int)ItemType.Stone] -= amount;
            bool completed = factions.Advance(c.Uid, FactionContractKind.DeliverStone, amount);
            SendInventory(c);
            SaveWorld();
            AnnounceContractProgress(faction, stone, completed);
            return;
        }

        SendServerMsg(c, $"Faction contracts for [{faction.Tag}] {faction.Name}:");
        foreach (FactionContract contract in faction.Contracts)
        {
            string state = contract.Complete ? "COMPLETE" : $"{contract.Progress}/{contract.Target}";
            SendServerMsg(c, "- " + contract.Description + ": " + state);
        }
        SendServerMsg(c, "Contribute stone with /faction contracts deliver [amount]. Other objectives update automatically.");
    }

    private void AnnounceContractProgress(Faction faction, FactionContract contract, bool completed)
    {
        string message = completed
            ? $"★ [{faction.Tag}] completed: {contract.Description}!"
            : $"[{faction.Tag}] {contract.Description}: {contract.Progress}/{contract.Target}";
        // The message goes to every connection, not only to members of the faction.
        Broadcast(Net.Frame(w => { w.Write(Net.ChatMsg); w.Write(message); }));
    }

    private void CompleteFactionContract(Conn c, FactionContractKind kind)
    {
        // It returns without any message when factions are off, the player has no faction or
        // contract, or the contract is already complete.
        if (!config.Factions) return;
        Faction? faction = factions.For(c.Uid);
        FactionContract? contract = factions.Contract(c.Uid, kind);
        if (faction is null || contract is null || contract.Complete) return;
        // Each call adds one step. The announcement and save happen only when Advance reports
        // completion.
        if (factions.Advance(c.Uid, kind, 1))
        {
            AnnounceContractProgress(faction, contract, true);
            SaveWorld();
        }
    }

    private void CmdCastle(Conn c, string[] parts)
    {
        // All castle actions use the chunk the player stands in.
        var (cx, cz) = world.ChunkOf(c.Pos.X, c.Pos.Z);
        if (parts.Length < 2 || parts[1].Equals("status", StringComparison.OrdinalIgnoreCase))
        {
            SendServerMsg(c, world.CastleRestorationStatus(cx, cz, c.OwnerId));
            return;
        }
        if (!parts[1].Equals("upgrade", StringComparison.OrdinalIgnoreCase) || parts.Length < 3)
        {
            SendServerMsg(c, "Usage: " + Commands.Find("castle")!.Usage);
            return;
        }
        // The player's inventory is handed to the restore and resent after success. The out
        // message is the reply either way.
        if (!world.TryRestoreCastle(cx, cz, c.OwnerId, parts[2], c.Inventory, out string message))
        {
            SendServerMsg(c, message);
            return;
        }
        SendInventory(c);
        // A farm upgrade advances the FarmRestoration contract by one. An armory upgrade respawns
        // the guards for this chunk.
        if (parts[2].Equals("farm", StringComparison.OrdinalIgnoreCase))
            CompleteFactionContract(c, FactionContractKind.FarmingProvince);
        if (parts[2].Equals("armory", StringComparison.OrdinalIgnoreCase))
            mobs.SpawnCastleGuards(world, cx, cz, respawn: true);
        // Refresh all restored-courtyard chunks that any player already has loaded.
        if (world.IsCastleKeepChunk(cx, cz) || world.IsRuinedCastleChunk(cx, cz))
            for (int x = cx - 2; x <= cx + 2; x++) for (int z = cz - 2; z <= cz + 2; z++)
            {
                // The 5×5 square of chunks around the player is scanned. Only ruined-castle chunks
                // that a live, joined player has already received are resent to that player.
                var chunk = world.GetChunk(x, z);
                if (chunk is null || !world.IsRuinedCastleChunk(x, z)) continue;
                foreach (var other in conns.Values)
                    if (other.Alive && other.Joined && other.Sent.Contains((x, z))) SendChunk(other, chunk);
            }

        // The success message goes to every player, prefixed with the restorer's name.
        Broadcast(Net.Frame(w => { w.Write(Net.ChatMsg); w.Write("★ " + c.Name + ": " + message); }));
    }

    private bool AimedBlock(Conn c, out Vector3i hit)
    {
        // The eye sits 1.62 above the position, pitch and yaw form a unit view vector, and the ray
        // reaches at most 160 units.
        Vector3 eye = c.Pos + new Vector3(0, 1.62f, 0);
        Vector3 dir = new((float)(Math.Cos(c.Pitch) * Math.Sin(c.Yaw)), (float)Math.Sin(c.Pitch),
            (float)(Math.Cos(c.Pitch) * Math.Cos(c.Yaw)));
        return world.Raycast(eye, dir, 160f, out hit, out _);
    }
    /// <summary>
    /// Floor rather than a cast keeps negative coordinates in the right block; for example, -0.5
    /// maps to -1.
    /// </summary>
    private static Vector3i FeetBlock(Conn c) => new((int)Math.Floor(c.Pos.X), (int)Math.Floor(c.Pos.Y), (int)Math.Floor(c.Pos.Z));

    private void BroadcastEdits(IReadOnlyList<(int x, int y, int z, BlockType type)> changes)
    {
        // An empty batch sends nothing.
        if (changes.Count == 0) return;
        var packed = new List<BlockChange>(changes.Count);
        // Fluid state is read from the world at send time, after the edit, so each change carries
        // the block's current fluid.
        foreach (var c in changes) packed.Add(new BlockChange(c.x, c.y, c.z, c.type,
            world.GetFluidState(c.x, c.y, c.z)));
        Broadcast(Net.Frame(w => { w.Write(Net.SetBlocks); BlockChangeCodec.WriteBatch(w, packed); }));
        // After the broadcast, the sign at every changed position is cleared, with the new block
        // type passed along.
        foreach (var c in changes) ClearSign(new Vector3i(c.x, c.y, c.z), c.type);
    }

    private static byte[] BlockFrame(int x, int y, int z, BlockType type, bool leafDecay = false) => Net.Frame(w =>
    {
        w.Write(Net.SetBlock);
        BlockChangeCodec.Write(w, new BlockChange(x, y, z, type));
        // The leaf-decay flag is appended only when true, so ordinary frames end right after the
        // block change.
        if (leafDecay) w.Write(true);
    });

    private void CmdPos(Conn c, int which)
    {
        // Positions come from the block under the crosshair, not from where the player stands.
        if (!AimedBlock(c, out var p))
        { SendServerMsg(c, "You're not looking at a block."); return; }
        if (which == 1) c.Edit.Pos1 = p; else c.Edit.Pos2 = p;
        // The volume is appended only when HasSelection holds.
        string extra = c.Edit.HasSelection ? $" ({c.Edit.Volume} blocks)" : "";
        SendServerMsg(c, $"Position {which} set to ({p.X}, {p.Y}, {p.Z}).{extra}");
    }

    // Places or deletes a hologram at the //pos1 anchor.
    private void CmdHologram(Conn c, string[] parts)
    {
        // The hologram key is the exact //pos1 block, so a second placement there replaces the
        // text.
        if (c.Edit.Pos1 is not { } anchor) { SendServerMsg(c, "Set //pos1 first."); return; }
        if (parts.Length < 2) { SendServerMsg(c, "Usage: " + Commands.Find("hologram")!.Usage); return; }
        if (parts[1].Equals("delete", StringComparison.OrdinalIgnoreCase) ||
            parts[1].Equals("remove", StringComparison.OrdinalIgnoreCase))
        {
            if (!holograms.Remove(anchor))
            { SendServerMsg(c, $"There is no hologram at ({anchor.X}, {anchor.Y}, {anchor.Z})."); return; }
            Broadcast(HologramFrame(anchor, "")); // an empty value deletes the live hologram
            // The world is saved only on persistent servers. Otherwise the hologram lives only in
            // memory.
            if (config.Persistent) SaveWorld();
            SendServerMsg(c, $"Hologram deleted at ({anchor.X}, {anchor.Y}, {anchor.Z}).");
            return;
        }
        string text = string.Join(' ', parts.Skip(1)).Trim();
        // Text longer than 100 characters is cut; for example, 130 characters keep the first 100.
        if (text.Length > 100) text = text[..100];
        holograms[anchor] = text;
        Broadcast(HologramFrame(anchor, text));
        if (config.Persistent) SaveWorld();
        SendServerMsg(c, $"Hologram placed at ({anchor.X}, {anchor.Y}, {anchor.Z}).");
    }

    private static byte[] HologramFrame(Vector3i pos, string value) => Net.Frame(w =>
    { w.Write(Net.HologramText); w.Write(pos.X); w.Write(pos.Y); w.Write(pos.Z); w.Write(value ?? ""); });

    private void SendAllHolograms(Conn c)
    {
        // Everything goes to one connection. Holograms are sent first, then NPC name tags whose
        // name is known and non-empty, using the same frame at the tag's position.
        foreach (var sign in holograms) Send(c, HologramFrame(sign.Key, sign.Value));
        foreach (var tag in npcNameTags)
        {
            if (npcNames.TryGetValue(tag.Key, out string? name) && name.Length > 0)
                Send(c, HologramFrame(tag.Value, name));
        }
    }

    /* ------------------------------ world editing --------------------- */
    private void CmdCopy(Conn c)
    {
        // The block at the player's feet is handed to Copy as its reference point.
        if (WorldEdit.Copy(world, c.Edit, FeetBlock(c), out int n, out string err)) SendServerMsg(c, $"Copied {n} blocks to your clipboard.");
        else SendServerMsg(c, err);
    }

    private void CmdCut(Conn c)
    {
        var changes = new List<(int x, int y, int z, BlockType type)>();
        // Changed blocks are collected through the callback and broadcast as one batch after Cut
        // succeeds. The reply counts copied blocks and blocks cleared to air separately.
        if (!WorldEdit.Cut(world, c.Edit, FeetBlock(c), (x, y, z, t) => changes.Add((x, y, z, t)), out int n, out string err))
        { SendServerMsg(c, err); return; }
        BroadcastEdits(changes);
        SendServerMsg(c, $"Cut {c.Edit.Clipboard.Count} blocks ({n} cleared to air).");
    }

    private void CmdPaste(Conn c)
    {
        // Paste targets the aimed block and falls back to the feet block when no block is within
        // range.
        Vector3i dest = AimedBlock(c, out var p) ? p : FeetBlock(c);
        var changes = new List<(int x, int y, int z, BlockType type)>();
        if (!WorldEdit.Paste(world, c.Edit, dest, (x, y, z, t) => changes.Add((x, y, z, t)), out int n, out string err))
        { SendServerMsg(c, err); return; }
        BroadcastEdits(changes);
        SendServerMsg(c, $"Pasted {n} blocks.");
    }
}
