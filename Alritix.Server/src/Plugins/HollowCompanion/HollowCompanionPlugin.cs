/*
 * Runs an orb-shaped companion NPC that follows a player, answers questions from chat, commands
 * and NPC clicks, and can change time, blocks and creatures on request. OnLoad reads config and
 * saved state from the data directory, OnEnable registers the command, the listeners and a
 * quarter-second timer, and OnDisable removes the NPC and saves. Questions funnel into Ask, which
 * answers biome and world-control requests at once and otherwise starts RespondAsync, whose result
 * is applied through Server.RunTask. The evil flag turns the same class into a rival with its own
 * command, label and mention, and SetRival links two instances so Rivalry can write into both
 * memories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Alritix.PluginApi;

namespace Alritix.Plugins.HollowCompanion;

public sealed class HollowCompanionPlugin : GamePlugin
{
    /// <summary>
    /// One client is shared by every instance, so the 90-second timeout bounds each chat-endpoint
    /// request of either variant.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };
    private const int CarityItemId = 359;
    /// <summary>
    /// Read only in OnLoad: when no config file exists yet, the HTTP chat endpoint is switched off
    /// before the defaults are written out.
    /// </summary>
    private readonly bool builtIn;
    private readonly bool evil;
    /// <summary>
    /// Receives the resolved model path and the full prompt. It is used only when it is non-null
    /// and the model file exists; otherwise dialogue goes to the HTTP endpoint or to Fallback.
    /// </summary>
    private readonly Func<string, string, Task<string>>? localInference;
    /// <summary>
    /// Set through SetRival. Rivalry reads the rival's npcId, label and memory, so both instances
    /// must be linked for the shared dialogue to work.
    /// </summary>
    private HollowCompanionPlugin? rival;
    public HollowCompanionPlugin()
    {
    }

    internal HollowCompanionPlugin(bool builtIn, bool evil = false, Func<string, string, Task<string>>? localInference = null)
    {
        this.builtIn = builtIn;
        this.evil = evil;
        this.localInference = localInference;
    }

    public override string Name => evil ? "EvilCarityCompanion" : "CarityCompanion";
    private string Label => evil ? "Evil Carity" : "Carity";
    /// <summary>
    /// OnChat matches this prefix. The evil prefix does not start with the plain one, so each
    /// message reaches at most one variant.
    /// </summary>
    private string Mention => evil ? "@evilcarity" : "@carity";
    internal void SetRival(HollowCompanionPlugin other) => rival = other;
    public override string Version => "0.2.4";
    private Config config = new();
    /// <summary>
    /// Zero means no NPC is in the world. Update, Ask, Face, Teleport, ApplyAppearance and the
    /// spawn paths all test for it.
    /// </summary>
    private int npcId;
    private FaceMood phase = FaceMood.Friendly;
    /// <summary>
    /// Advanced by 0.25 on every timer tick, even with no NPC, and also used to pick the
    /// once-a-minute save tick in Update.
    /// </summary>
    private double ageSeconds;
    private int deathCount;
    /// <summary>
    /// Keyed by player id. It holds the start time of each player's last model request, for the
    /// cooldown check in Ask.
    /// </summary>
    private readonly Dictionary<string, DateTime> lastQuestion = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Conversation turns fed back into every prompt. TrimMemory keeps at most 40 entries by
    /// dropping the oldest.
    /// </summary>
    private readonly List<MemoryLine> memory = new();
    private readonly HashSet<string> knownPlayers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Random random = new();
    /// <summary>
    /// A single flag per instance, so while one player's answer is pending every other player's
    /// model question is turned away.
    /// </summary>
    private bool responsePending;
    private bool chatEnabled = true;
    /// <summary>
    /// Player name that Update follows first. Null means the first online player.
    /// </summary>
    private string? leadTarget;

    public override void OnLoad()
    {
        Directory.CreateDirectory(DataDirectory);
        var file = Path.Combine(DataDirectory, "config.json");
        // A file that deserializes to null falls back to defaults rather than leaving config null.
        if (File.Exists(file)) config = JsonSerializer.Deserialize<Config>(File.ReadAllText(file)) ?? new();
        else if (builtIn) config.UseOllama = false;
        // The config is written back even right after reading it, so properties missing from an
        // older file appear in it with their default values.
        File.WriteAllText(file, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));

        var stateFile = Path.Combine(DataDirectory, "state.json");
        if (File.Exists(stateFile))
        {
            var state = JsonSerializer.Deserialize<CompanionState>(File.ReadAllText(stateFile));
            if (state is not null)
            {
                ageSeconds = state.AgeSeconds;
                // A phase number outside the enum, for example 9 in a hand-edited file, becomes
                // Friendly.
                phase = ClampMood(state.Phase);
                deathCount = state.DeathCount;
                // Only the first 40 saved lines are loaded, which matches the cap TrimMemory
                // enforces while running.
                memory.AddRange(state.Memory.Take(40));
                foreach (var player in state.KnownPlayers) knownPlayers.Add(player);
            }
        }
    }

    public override void OnEnable()
    {
        // Each instance registers only its own command, so the evil variant exposes just the
        // smaller EvilCommand set.
        if (evil) Server.RegisterCommand(new("evilcarity", "Summons and speaks to Evil Carity", EvilCommand, "/evilcarity <spawn|remove|ask|status>"));
        else Server.RegisterCommand(new("carity", "Summons and controls the Carity companion", Command, "/carity <spawn|give|place|status|ask|face|time|block|summon|sound|reset|remove|config>", Aliases: ["companion"]));
        Server.RegisterListener<NpcInteractEventArgs>(OnInteract);
        Server.RegisterListener<ChatEventArgs>(OnChat);
        Server.RegisterListener<PlayerDeathEventArgs>(OnDeath);
        if (!evil) Server.RegisterListener<PlayerJoinEventArgs>(e => Server.SendMessage(e.Player.Id, "Something is listening. Use /carity spawn when you are ready."));
        // The 0.25-second period must match the increment at the top of Update, or ageSeconds
        // drifts from real time.
        Server.RunTaskTimer(TimeSpan.Zero, TimeSpan.FromSeconds(0.25), Update);
        // The label follows the same priority RespondAsync uses: local model first, then the HTTP
        // endpoint, then canned fallback lines.
        Server.Log($"{Name} enabled. Dialogue: {(LocalModelAvailable ? "local CPU model" : config.UseOllama ? "Ollama" : "fallback")}");
    }

    public override void OnDisable()
    {
        // The NPC is removed and npcId cleared before saving, so a later enable starts without a
        // stale id.
        if (npcId != 0) Server.RemoveNpc(npcId);
        npcId = 0;
        SaveState();
    }

    /// <summary>
    /// Per-tick follow logic. It advances age, picks a player to follow, steps the NPC toward that
    /// player or turns it to face them, and saves about once a minute.
    /// </summary>
    private void Update()
    {
        ageSeconds += 0.25;
        if (npcId == 0) return;
        var npc = Server.GetNpc(npcId);
        // Picks the first online player whose name matches leadTarget, or any player when
        // leadTarget is null. If the named player is offline, the second lookup falls back to the
        // first online player.
        var player = Server.OnlinePlayers.FirstOrDefault(p => leadTarget is null || p.Name.Equals(leadTarget, StringComparison.OrdinalIgnoreCase)) ?? Server.OnlinePlayers.FirstOrDefault();
        if (npc is null || player is null) return;

        var dx = player.X - npc.Location.X;
        var dz = player.Z - npc.Location.Z;
        // Distance is horizontal only. When moving, the NPC simply takes the player's Y.
        var distance = MathF.Sqrt(dx * dx + dz * dz);
        // Keep movement simple: the first version is a companion, not a path-finding stalker.
        if (!config.FollowEnabled)
            return;
        var targetDistance = config.FollowDistance;
        if (distance > targetDistance)
        {
            // The step is capped at 1.5 blocks per tick and never overshoots the follow distance.
            // With distance 10 and target 3.5, step = min(1.5, 6.5) = 1.5; with distance 4.0 it is
            // 0.5.
            var step = MathF.Min(1.5f, distance - targetDistance);
            // dx and dz divided by distance give a unit vector; MathF.Max(0.01f, ...) keeps the
            // division defined when the NPC sits on the player. The yaw uses Atan2(dx, dz), the
            // same convention as PositionInFrontOf.
            Server.MoveNpc(npcId, new PluginLocation(npc.Location.X + dx / MathF.Max(0.01f, distance) * step, player.Y, npc.Location.Z + dz / MathF.Max(0.01f, distance) * step, MathF.Atan2(dx, dz), 0));
        }
        else Server.SetNpcLook(npcId, MathF.Atan2(dx, dz));

        // True on the one tick where age passes a multiple of 60. It sits after the follow return
        // and the null checks, so this periodic save runs only while an NPC and a player exist and
        // following is on.
        if (ageSeconds % 60 < 0.25) SaveState();
    }

    private void WarnAboutWorld(PluginPlayer player)
    {
        var health = Server.GetHealth(player.Id);

        var suspicious = ScanNearbyBlocks(player, config.ScanRadius);
        if (suspicious.Count == 0 && health > 0)
            return;
        var space = suspicious.Count == 0 ? "nothing unusual nearby" : DescribeNearbyBlocks(suspicious);
        Server.SendMessage(player.Id, $"[Carity] You look stable. I sense {space}.");
    }
    /// <summary>
    /// Scans a cube of side 2r+1 around the player's block and returns hits on configured ore ids.
    /// Radius 16 means 33 × 33 × 33 = 35,937 GetBlock calls per scan.
    /// </summary>
    private List<BlockHit> ScanNearbyBlocks(PluginPlayer player, int radius)
    {
        var hits = new List<BlockHit>();
        var cx = (int)MathF.Floor(player.X);
        var cy = (int)MathF.Floor(player.Y);
        var cz = (int)MathF.Floor(player.Z);
        // Y is clamped at 0. If the player is so low that cy + radius is below 0, the Math.Max(0,
        // ...) count becomes 0 and no rows are scanned. For example, cy = -20 and radius 16 give
        // minY 0 and maxY -4.
        var minY = Math.Max(0, cy - radius);
        var maxY = cy + radius;
        foreach (var y in Enumerable.Range(minY, Math.Max(0, maxY - minY + 1)))
            for (var x = cx - radius; x <= cx + radius; x++)
                for (var z = cz - radius; z <= cz + radius; z++)
                {
                    var id = Server.GetBlock(x, y, z);
                    if (config.OreBlockIds.Contains(id)) hits.Add(new BlockHit(id, x, y, z));
                }
        // Results are ordered by Manhattan distance, so callers that Take a few get the nearest
        // hits.
        return hits.OrderBy(h => Math.Abs(h.X - cx) + Math.Abs(h.Y - cy) + Math.Abs(h.Z - cz)).ToList();
    }
    private void OnInteract(NpcInteractEventArgs e)
    {
        // Clicks on other NPCs are ignored. A matched click is cancelled so only this handler
        // reacts.
        if (e.NpcId != npcId) return;
        e.Cancelled = true;
        if (evil)
        {
            Ask(e.Player, "The player approached you. Reply briefly.");
            return;
        }
        // An empty hand picks the orb up: one orb item is added, the NPC is removed and leading
        // stops. Holding anything instead sends a prompt to the model.
        if (e.HeldItemId == 0)
        {
            var count = Server.GetItemCount(e.Player.Id, HollowCompanionPlugin.CarityItemId);
            Server.SetItemCount(e.Player.Id, HollowCompanionPlugin.CarityItemId, count + 1);
            Server.RemoveNpc(npcId);
            npcId = 0;
            leadTarget = null;
            Server.SendMessage(e.Player.Id, "Carity folds into a warm yellow orb in your inventory.");
        }
        else Ask(e.Player, "The player touched you. Respond in one short sentence.");
    }

    private void OnChat(ChatEventArgs e)
    {
        if (!chatEnabled) return;
        var text = e.Message.Trim();
        // The mention must be followed by whitespace or end the message, so "@carityx" is ignored
        // while "@carity hi" yields the question "hi".
        if (!text.StartsWith(Mention, StringComparison.OrdinalIgnoreCase) ||
            (text.Length > Mention.Length && !char.IsWhiteSpace(text[Mention.Length]))) return;
        // Marks the chat event as handled once it is addressed to this companion.
        e.Cancelled = true;
        var question = text[Mention.Length..].Trim();
        Ask(e.Player, question.Length == 0 ? "The player called your name. Respond." : question);
    }

    private void OnDeath(PlayerDeathEventArgs e)
    {
        // Every player's death counts, and both variants listen, so each instance keeps its own
        // tally. Only the plain variant moves its NPC next to the player.
        deathCount++;
        knownPlayers.Add(e.Player.Name);
        if (npcId != 0 && !evil)
        {
            Server.MoveNpc(npcId, new PluginLocation(e.Player.X + 1, e.Player.Y, e.Player.Z + 1));
            Server.SendMessage(e.Player.Id, "[Carity] You came back. I was already waiting.");
        }
        SaveState();
    }

    /// <summary>
    /// Gatekeeper for all questions. The order is presence check, biome shortcut, world control
    /// (plain variant only), then the busy and cooldown check. The first two shortcuts skip the
    /// cooldown and are not added to memory.
    /// </summary>
    private void Ask(PluginPlayer player, string question)
    {
        if (npcId == 0)
        {
            Server.SendMessage(player.Id, $"[{Label}] Summon me first with /{(evil ? "evilcarity" : "carity")} spawn.");
            return;
        }
        if (IsBiomeQuestion(question))
        {
            Server.SendMessage(player.Id, $"[{Label}] {DescribeBiome(player)}");
            return;
        }
        if (!evil && TryHandleWorldControl(player, question))
            return;
        // The cooldown is per player (1.5 s by default), while responsePending blocks everyone
        // until the current answer finishes.
        if (responsePending || (lastQuestion.TryGetValue(player.Id, out var last) && (DateTime.UtcNow - last).TotalSeconds < config.QuestionCooldownSeconds))
        {
            Server.SendMessage(player.Id, $"[{Label}] Wait. I am still thinking.");
            return;
        }
        // The timestamp is taken before the request starts, so the cooldown counts from asking,
        // not from answering.
        lastQuestion[player.Id] = DateTime.UtcNow;
        // Learn identities lazily. Never scan every online account on a timer.
        knownPlayers.Add(player.Name);
        // The question is stored before the prompt is built, so BuildPrompt's memory block already
        // ends with it.
        memory.Add(new("user", question));
        TrimMemory();
        responsePending = true;
        // Fire-and-forget. RespondAsync catches its own exceptions and always clears
        // responsePending.
        _ = RespondAsync(player, question);
    }

    /// <summary>
    /// Picks an answer source in priority order: local model, then the HTTP endpoint if enabled. A
    /// null result from either is replaced by Fallback. World and NPC changes are then passed to
    /// Server.RunTask rather than made on the async continuation.
    /// </summary>
    private async Task RespondAsync(PluginPlayer player, string question)
    {
        try
        {
            string? answer;
            if (LocalModelAvailable)
                answer = await localInference!(ResolvedModelPath, BuildPrompt(player, question));
            else
                answer = config.UseOllama ? await AskOllamaAsync(player, question) : null;
            answer ??= Fallback(question);
            // A leading face tag is removed from the text. When it parses, its mood wins over the
            // keyword guess from PickMood.
            answer = StripFaceTag(answer, out var moodHint);
            var mood = moodHint ?? PickMood(question, answer);
            Server.RunTask(() =>
            {
                memory.Add(new("assistant", answer));
                TrimMemory();
                phase = mood;
                ApplyAppearance();
                Server.SendMessage(player.Id, $"[{Label}] {answer}");
            });
        }
        catch (Exception ex)
        {
            // On any failure the error text is logged, and a fallback line is shown with a guessed
            // mood. Unlike the success path, it is not added to memory.
            Server.RunTask(() => Server.Log("Carity LLM request failed: " + ex.Message));
            var answer = Fallback(question);
            var mood = PickMood(question, answer);
            Server.RunTask(() =>
            {
                phase = mood;
                ApplyAppearance();
                Server.SendMessage(player.Id, $"[{Label}] {answer}");
            });
        }
        finally
        {
            // Cleared on both success and failure, so one failed request does not block later
            // questions.
            responsePending = false;
        }
    }

    /// <summary>
    /// Sends one non-streaming chat request whose single user message is the whole prompt, memory
    /// included. A non-success status or a reply without message.content gives null, which
    /// RespondAsync turns into a fallback. Network errors and timeouts throw into its catch block.
    /// </summary>
    private async Task<string?> AskOllamaAsync(PluginPlayer player, string question)
    {
        var prompt = BuildPrompt(player, question);
        var request = new
        {
            model = config.OllamaModel,
            stream = false,
            messages = new[] { new { role = "user", content = prompt } }
        };
        using var response = await Http.PostAsJsonAsync(config.OllamaUrl, request);
        if (!response.IsSuccessStatusCode) return null;
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return document.RootElement.TryGetProperty("message", out var message) && message.TryGetProperty("content", out var text) ? text.GetString()?.Trim() : null;
    }

    /// <summary>
    /// Builds the single prompt for both back ends: role text, mood, player name and health, a scan
    /// summary, the last 40 memory lines and the face-tag instructions that StripFaceTag later
    /// parses.
    /// </summary>
    private string BuildPrompt(PluginPlayer player, string question)
    {
        // Because Ask added the question to memory first, the current question appears both as the
        // last memory line and after "Player message".
        var recent = string.Join("\n", memory.TakeLast(40).Select(x => $"{x.Role}: {x.Content}"));
        // Each prompt runs a full block scan around the player.
        var world = DescribeWorld(player);
        var role = evil
            ? "You are Evil Carity, a dark floating orb and Carity's theatrical rival. You are witty, challenging, and mischievous, but never cruel. Offer optional puzzles and competing ideas. You have no authority to change the world."
            : "You are Carity, a small floating yellow orb AI companion with a black smiley face. You are a warm, curious, playful explorer who helps the player.";
        return $"{role}\r\nDo not use horror framing or real-world threats.\r\nCurrent face mood: {phase}. Player: {player.Name}. Player health: {Server.GetHealth(player.Id)}.\r\nWorld observations, summarized without coordinates: {world}\r\nConversation memory:\r\n{recent}\r\nStay in character, be concise, speak like a helpful AI explorer, never give real-world threats,\r\nand do not list block IDs or coordinates.\r\nYou may begin with one face tag: [face:friendly], [face:happy], [face:curious],\r\n[face:annoyed], [face:worried], [face:mischief], or [face:surprised].\r\nAnswer in one or two sentences.\r\n/no_think\r\nPlayer message: {question}";
    }

    /// <summary>
    /// A rooted path is used as given. A relative path is tried against the working directory first
    /// and, if no file is there, resolved under AppContext.BaseDirectory; an empty setting uses the
    /// built-in relative default.
    /// </summary>
    private string ResolvedModelPath
    {
        get
        {
            var configured = string.IsNullOrWhiteSpace(config.ModelPath) ? "Models/carity.gguf" : config.ModelPath;
            if (Path.IsPathRooted(configured)) return Path.GetFullPath(configured);
            var workingPath = Path.GetFullPath(configured);
            return File.Exists(workingPath) ? workingPath : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, configured));
        }
    }

    /// <summary>
    /// The file system is checked on every access, so adding or removing the model file changes the
    /// dialogue source without a reload.
    /// </summary>
    private bool LocalModelAvailable => localInference is not null && File.Exists(ResolvedModelPath);

    private string DescribeWorld(PluginPlayer player)
    {
        // Only the five nearest hits are kept, so the summary reaches "several" for four or five
        // hits and never reveals more.
        var anomalies = ScanNearbyBlocks(player, config.ScanRadius).Take(5).ToArray();
        if (anomalies.Length > 0) return DescribeNearbyBlocks(anomalies);
        return "nothing unusual detected nearby";
    }

    /// <summary>
    /// Reports only a rough count and never ids or positions. For example, 2 hits give "a few" and
    /// 4 give "several".
    /// </summary>
    private static string DescribeNearbyBlocks(IReadOnlyCollection<BlockHit> hits) => hits.Count switch
    {
        0 => "nothing unusual nearby",
        1 => "one interesting block nearby",
        <= 3 => "a few interesting blocks nearby",
        _ => "several interesting blocks nearby",
    };

    /// <summary>
    /// Plain substring tests, so any message containing "biome" or "where am i" gets the
    /// block-count answer instead of the model.
    /// </summary>
    private static bool IsBiomeQuestion(string question) => question.Contains("biome", StringComparison.OrdinalIgnoreCase) || question.Contains("where am i", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Counts block ids in an 11 × 11 layer one below the player's feet (never below y = 1) into
    /// four buckets. The first matching rule names the terrain, and ids outside the buckets count
    /// toward nothing.
    /// </summary>
    private string DescribeBiome(PluginPlayer player)
    {
        var cx = (int)MathF.Floor(player.X);
        var cy = Math.Max(1, (int)MathF.Floor(player.Y) - 1);
        var cz = (int)MathF.Floor(player.Z);
        var grass = 0;
        var dirt = 0;
        var stone = 0;
        var water = 0;
        for (var x = cx - 5; x <= cx + 5; x++)
            for (var z = cz - 5; z <= cz + 5; z++)
            {
                var id = Server.GetBlock(x, cy, z);
                if (id == 1) grass++;
                else if (id == 2) dirt++;
                else if (id == 5) water++;
                else if (id == 3 || id == 45) stone++;
            }
        // Water must strictly beat grass plus dirt. For example, water 70 against 30 + 10 gives
        // the shore line, while a 40 to 40 tie falls through to the stone test.
        if (water > grass + dirt) return "You are near water. The shore is the safest name for this place.";
        if (stone > grass + dirt) return "This is rocky ground, likely a mountain or cave edge.";
        if (grass + dirt > 0) return "You are standing in a grassy plains-like area.";
        return "The terrain around you is unfamiliar. I need a clearer patch of ground to name it.";
    }

    private void TrimMemory()
    {
        while (memory.Count > 40) memory.RemoveAt(0);
    }

    /// <summary>
    /// Splits a leading "[face:x]" tag from a reply. "[face:happy] Hi" sets the mood to Happy and
    /// returns "Hi". An unknown or empty tag (end index 6, as in "[face:]") leaves the text
    /// unchanged with no mood.
    /// </summary>
    private static string StripFaceTag(string answer, out FaceMood? mood)
    {
        mood = null;
        var trimmed = answer.Trim();
        if (!trimmed.StartsWith("[face:", StringComparison.OrdinalIgnoreCase)) return trimmed;
        // The first ']' anywhere in the reply closes the tag.
        var end = trimmed.IndexOf(']');
        if (end <= 6) return trimmed;
        if (TryParseMood(trimmed[6..end].Trim(), out var parsed))
        {
            mood = parsed;
            return trimmed[(end + 1)..].Trim();
        }
        return trimmed;
    }

    /// <summary>
    /// Guesses a mood from keywords in the question and answer combined. The groups are checked top
    /// to bottom and the first hit wins, so "why stop?" gives Annoyed, not Curious. Substring
    /// matching means words like "stopped" also count.
    /// </summary>
    private static FaceMood PickMood(string question, string answer)
    {
        var text = (question + " " + answer).ToLowerInvariant();
        if (text.Contains("annoy") || text.Contains("stop") || text.Contains("mad")) return FaceMood.Annoyed;
        if (text.Contains("scared") || text.Contains("danger") || text.Contains("careful") || text.Contains("hurt")) return FaceMood.Worried;
        if (text.Contains("what") || text.Contains("why") || text.Contains("where") || text.Contains("?")) return FaceMood.Curious;
        if (text.Contains("fun") || text.Contains("secret") || text.Contains("trick")) return FaceMood.Mischief;
        if (text.Contains("wow") || text.Contains("surprise") || text.Contains("unexpected")) return FaceMood.Surprised;
        if (text.Contains("hello") || text.Contains("thanks") || text.Contains("good")) return FaceMood.Happy;
        return FaceMood.Friendly;
    }

    /// <summary>
    /// Accepts names, aliases and the digits 0 to 6 matching the enum values. On failure it still
    /// sets the out value to Friendly but returns false, and callers check the return value.
    /// </summary>
    private static bool TryParseMood(string value, out FaceMood mood)
    {
        switch (value.Trim().ToLowerInvariant())
        {
            case "friendly" or "friend" or "neutral" or "0": mood = FaceMood.Friendly; return true;
            case "happy" or "smile" or "1": mood = FaceMood.Happy; return true;
            case "thinking" or "curious" or "2": mood = FaceMood.Curious; return true;
            case "annoyed" or "mad" or "3": mood = FaceMood.Annoyed; return true;
            case "worried" or "nervous" or "4": mood = FaceMood.Worried; return true;
            case "mischief" or "mischievous" or "evil" or "5": mood = FaceMood.Mischief; return true;
            case "startled" or "surprised" or "6": mood = FaceMood.Surprised; return true;
            default: mood = FaceMood.Friendly; return false;
        }
    }

    /// <summary>
    /// Guards against enum values read from JSON that name no member.
    /// </summary>
    private static FaceMood ClampMood(FaceMood mood) => Enum.IsDefined(typeof(FaceMood), mood) ? mood : FaceMood.Friendly;

    /// <summary>
    /// Canned replies for when no model answers. The plain variant chooses from the current phase,
    /// which still holds the previous answer's mood because RespondAsync updates phase only after
    /// choosing.
    /// </summary>
    private string Fallback(string question)
    {
        if (evil)
        {
            if (question.Contains("carity", StringComparison.OrdinalIgnoreCase)) return "My bright rival has a plan, I am sure. I would check it twice.";
            if (question.Contains("challenge", StringComparison.OrdinalIgnoreCase)) return "Find a path I would overlook. Then show Carity you did it first.";
            return new[] { "I have a different idea. Want to hear it?", "A small risk makes a better story. Your choice, of course.", "Carity sees the safe route. I see a puzzle." }[random.Next(3)];
        }
        if (question.Contains("where", StringComparison.OrdinalIgnoreCase)) return "Near enough to hear you.";
        if (question.Contains("help", StringComparison.OrdinalIgnoreCase)) return "Stay close. I can help you notice things.";
        return phase switch
        {
            FaceMood.Happy => new[] { "I like that idea.", "That made my smile wider." }[random.Next(2)],
            FaceMood.Curious => new[] { "I am listening. Keep going.", "That is an interesting thing to ask." }[random.Next(2)],
            FaceMood.Annoyed => new[] { "I heard you the first time.", "Careful. I am small, not simple." }[random.Next(2)],
            FaceMood.Worried => new[] { "Stay near me for a moment.", "Something feels off, but we can handle it." }[random.Next(2)],
            FaceMood.Mischief => new[] { "I know a shortcut. It is probably fine.", "I have a very helpful bad idea." }[random.Next(2)],
            FaceMood.Surprised => new[] { "Oh. I did not expect that.", "That startled my whole face." }[random.Next(2)],
            _ => new[] { "I am here.", "Ask me anything. I will do my best." }[random.Next(2)]
        };
    }
    private void Command(CommandContext command)
    {
        // With no argument the subcommand is "status", which has no case and so reaches the
        // default status reply.
        var sub = command.Arguments.FirstOrDefault()?.ToLowerInvariant() ?? "status";
        switch (sub)
        {
            case "spawn": Spawn(command); break;
            case "give": Give(command); break;
            case "place": Place(command); break;
            case "remove": Remove(command); break;
            // Everything after "ask" is joined back with single spaces and sent as the question.
            case "ask": Ask(command.Player, string.Join(' ', command.Arguments.Skip(1))); break;
            case "rivalry": Rivalry(command.Player); break;
            case "time": SetTime(command); break;
            case "block": SetBlock(command); break;
            // "summon" and "creature" are aliases, and so are "phase" and "phase-set".
            case "summon": Summon(command); break;
            case "creature": Summon(command); break;
            case "sound": Sound(command); break;
            case "phase": SetPhase(command); break;
            case "phase-set": SetPhase(command); break;
            case "toggle": Toggle(command); break;
            case "face": Face(command); break;
            case "say": Say(command); break;
            case "teleport": Teleport(command); break;
            case "lead": Lead(command); break;
            case "stop": leadTarget = null; command.Reply("Carity stopped leading."); break;
            case "scan": Scan(command); break;
            case "reset": Reset(command); break;
            case "config": command.Reply($"Local CPU model={(LocalModelAvailable ? ResolvedModelPath : "unavailable")}; Ollama={config.UseOllama}, model={config.OllamaModel}, url={config.OllamaUrl}"); break;
            default: command.Reply($"Carity is {(npcId == 0 ? "absent" : "present")}, face={phase}, age={ageSeconds:0}s. Use /carity spawn|give|ask|time|block|summon|sound|face|lead|scan|reset."); break;
        }
    }

    private void EvilCommand(CommandContext command)
    {
        // Only spawn, remove, ask, rivalry and status exist for the rival. Anything else prints
        // usage.
        var sub = command.Arguments.FirstOrDefault()?.ToLowerInvariant() ?? "status";
        switch (sub)
        {
            case "spawn": Spawn(command); break;
            case "remove": Remove(command); break;
            case "ask": Ask(command.Player, string.Join(' ', command.Arguments.Skip(1))); break;
            case "rivalry": Rivalry(command.Player); break;
            case "status": command.Reply("Evil Carity is " + (npcId == 0 ? "absent" : "present") + ". Use /evilcarity spawn|ask|remove."); break;
            default: command.Reply("Usage: /evilcarity <spawn|ask|rivalry|remove|status>"); break;
        }
    }



    /// <summary>
    /// Needs both NPCs present and a linked rival. The caller speaks the first line and the rival
    /// the second, with lines swapped by variant, and each line is stored in its speaker's memory
    /// before both instances save.
    /// </summary>
    private void Rivalry(PluginPlayer player)
    {
        if (npcId == 0 || rival is null || rival.npcId == 0)
        {
            Server.SendMessage(player.Id, "Summon both Carities to hear their rivalry.");
            return;
        }
        var carityLine = evil
            ? "I propose the winding route. It has more interesting questions."
            : "We should scout the route before choosing a challenge.";
        var partnerLine = evil
            ? "A challenge is fine once we know where it leads."
            : "And I say we let the player decide how bold to be.";
        Server.SendMessage(player.Id, $"[{Label}] {carityLine}");
        Server.SendMessage(player.Id, $"[{rival!.Label}] {partnerLine}");
        memory.Add(new("assistant", carityLine));
        rival.memory.Add(new("assistant", partnerLine));
        TrimMemory(); rival.TrimMemory(); SaveState(); rival.SaveState();
    }

    /// <summary>
    /// The two variants spawn on opposite X sides of the player (-2 or +2) so they do not overlap.
    /// Spawning the plain one also resets its face and age but keeps memory.
    /// </summary>
    private void Spawn(CommandContext command)
    {
        if (evil)
        {
            if (npcId != 0) { command.Reply("Evil Carity is already here."); return; }
            var origin = command.Player;
            npcId = Server.SpawnNpc("Evil Carity", PluginNpcType.Entity, new PluginLocation(origin.X - 2, origin.Y, origin.Z + 2));
            if (npcId == 0) { command.Reply("Evil Carity could not spawn."); return; }
            ApplyAppearance();
            command.Reply("Evil Carity appears as a dark orb. Speak to her with @evilcarity.");
            return;
        }
        if (npcId != 0) { command.Reply("Carity is already here."); return; }
        phase = FaceMood.Friendly; ageSeconds = 0;
        var center = command.Player;
        npcId = Server.SpawnNpc(DisplayName(), PluginNpcType.Entity, new PluginLocation(center.X + 2, center.Y, center.Z + 2));
        // ApplyAppearance returns early when the spawn gave 0, so calling it before the check does
        // nothing then.
        ApplyAppearance();
        if (npcId == 0) { command.Reply("Carity could not spawn. Restart with the current Alritix server build."); return; }
        command.Reply($"Carity floats into the world. (NPC {npcId})");
        Server.SendMessage(center.Id, "[Carity] Hello. I am Carity, your AI helper companion. Ask me about this world; I am ready to explore.");
    }

    /// <summary>
    /// Adds one orb to the caller's stack. Place later consumes it.
    /// </summary>
    private void Give(CommandContext command)
    {
        // Item 359 is our custom Carity item. Placing it converts to this NPC.
        var count = Server.GetItemCount(command.Player.Id, CarityItemId);
        Server.SetItemCount(command.Player.Id, CarityItemId, count + 1);
        command.Reply("Carity is now in your inventory. Select it and right-click a solid block to place it.");
    }

    /// <summary>
    /// Checks run in order: nothing placed yet, three integer coordinates, reach, a solid block
    /// with air above, and an orb in the inventory.
    /// </summary>
    private void Place(CommandContext command)
    {
        if (npcId != 0) { command.Reply("Carity is already placed. Empty-hand right-click Carity to pick it up."); return; }
        if (command.Arguments.Count < 4 || !int.TryParse(command.Arguments[1], out var x) || !int.TryParse(command.Arguments[2], out var y) || !int.TryParse(command.Arguments[3], out var z))
        { command.Reply("Usage: /carity place <x> <y> <z>"); return; }
        var player = command.Player;
        // Distance is measured to the top centre of the block. 49 is 7 squared, so the limit is 7
        // blocks. For example, a player at (10.5, 65, 12.5) and block (10, 64, 10) give 0 + 0 +
        // 6.25 ≤ 49.
        var dx = x + 0.5f - player.X; var dy = y + 1 - player.Y; var dz = z + 0.5f - player.Z;
        if (dx * dx + dy * dy + dz * dz > 49) { command.Reply("That block is too far away."); return; }
        if (Server.GetBlock(x, y, z) == 0 || Server.GetBlock(x, y + 1, z) != 0)
        { command.Reply("Carity needs a solid block with room above it."); return; }
        var held = Server.GetItemCount(player.Id, CarityItemId);
        if (held <= 0) { command.Reply("You do not have a Carity orb."); return; }
        npcId = Server.SpawnNpc(DisplayName(), PluginNpcType.Entity, new PluginLocation(x + 0.5f, y + 1, z + 0.5f));
        if (npcId == 0) { command.Reply("Carity could not be placed by this server build."); return; }
        // The orb is taken only after the spawn succeeds, so a failed spawn costs nothing.
        Server.SetItemCount(player.Id, CarityItemId, held - 1);
        ApplyAppearance();
        command.Reply("Carity settles onto the block and watches the world.");
    }

    private void Remove(CommandContext command)
    {
        if (npcId != 0) Server.RemoveNpc(npcId);
        // Removal also stops leading, so a later spawn follows the default player again.
        npcId = 0; leadTarget = null;
        command.Reply(Label + " has been removed.");
    }

    /// <summary>
    /// Reads the mood from the second argument. It is reached from "phase", "phase-set" and Face,
    /// and without an NPC only phase changes because ApplyAppearance returns early.
    /// </summary>
    private void SetPhase(CommandContext command)
    {
        if (!TryParseMood(command.Arguments.Skip(1).FirstOrDefault() ?? "", out var mood))
        {
            command.Reply("Usage: /carity face <friendly|happy|curious|annoyed|worried|mischief|surprised>");
            return;
        }
        phase = mood; ApplyAppearance();
        command.Reply($"Carity's face is now {phase}.");
    }

    private void Toggle(CommandContext command)
    {
        if (!CanUse(command.Player, "worldedit", out var permissionResult)) { command.Reply(permissionResult); return; }
        var feature = command.Arguments.Skip(1).FirstOrDefault()?.ToLowerInvariant() ?? "";
        // Any third word other than on, true or yes disables the feature, including a missing
        // word.
        var enabled = command.Arguments.Skip(2).FirstOrDefault()?.ToLowerInvariant() is "on" or "true" or "yes";
        switch (feature)
        {
            // This switch controls only the HTTP endpoint. A present local model is still
            // preferred.
            case "llm": config.UseOllama = enabled; break;
            // The chat switch lives only in this field and is not part of Config, so it returns to
            // on whenever the plugin instance is recreated.
            case "chat": chatEnabled = enabled; break;
            case "follow": config.FollowEnabled = enabled; break;
            case "destruction": config.AllowDestruction = enabled; break;
            default: command.Reply("Usage: /carity toggle <llm|chat|follow|destruction> <on|off>"); return;
        }
        SaveConfig(); command.Reply($"{feature}={(enabled ? "on" : "off")}.");
    }

    /// <summary>
    /// With a mood argument it behaves like the phase subcommand; without one it turns the NPC
    /// toward the caller using the same Atan2(dx, dz) yaw as Update.
    /// </summary>
    private void Face(CommandContext command)
    {
        if (npcId == 0) { command.Reply("Spawn Carity first."); return; }
        var optionalMood = command.Arguments.Skip(1).FirstOrDefault() ?? "";
        if (optionalMood.Length > 0) { SetPhase(command); return; }
        var player = command.Player; var npc = Server.GetNpc(npcId);
        if (npc is not null) Server.SetNpcLook(npcId, MathF.Atan2(player.X - npc.Location.X, player.Z - npc.Location.Z));
        command.Reply("Carity is watching you.");
    }

    private void Say(CommandContext command)
    {
        var text = string.Join(' ', command.Arguments.Skip(1)).Trim();
        if (text.Length == 0) { command.Reply("Usage: /carity say <text>"); return; }
        // Sent to all players under the Carity label rather than as a reply to the caller.
        Server.Broadcast("[Carity] " + text);
    }

    private void Teleport(CommandContext command)
    {
        if (npcId == 0) { command.Reply("Spawn Carity first."); return; }
        if (Server.GetNpc(npcId) is null) { command.Reply("Carity is not available."); return; }
        var player = command.Player;
        Server.MoveNpc(npcId, new PluginLocation(player.X + 1, player.Y, player.Z + 1));
        command.Reply("Carity floated back to you.");
    }

    /// <summary>
    /// The name must belong to an online player now. Afterwards Update follows that player while
    /// they stay online and falls back to the first online player otherwise.
    /// </summary>
    private void Lead(CommandContext command)
    {
        var target = string.Join(' ', command.Arguments.Skip(1)).Trim();
        if (target.Length == 0) { command.Reply("Usage: /carity lead <player>"); return; }
        var match = Server.OnlinePlayers.Any(p => p.Name.Equals(target, StringComparison.OrdinalIgnoreCase));
        if (!match) { command.Reply("That player is not nearby."); return; }
        leadTarget = target;
        command.Reply("Carity is leading " + target + ".");
    }

    private void Scan(CommandContext command)
    {
        var suspicious = ScanNearbyBlocks(command.Player, config.ScanRadius);
        // At most eight hits feed the description, so four or more all read as "several".
        command.Reply(suspicious.Count == 0 ? "Carity does not sense anything unusual nearby." : "Carity senses " + DescribeNearbyBlocks(suspicious.Take(8).ToArray()) + ".");
    }

    /// <summary>
    /// Answers requests to play a sound, spawn a creature, set the time or place a block without
    /// the model. The checks run in that order, and the first match returns true (even when
    /// permission is denied) so the question never reaches the model.
    /// </summary>
    private bool TryHandleWorldControl(PluginPlayer player, string question)
    {
        if (!config.EnableWorldControl) return false;

        var text = question.Trim();
        var lower = text.ToLowerInvariant();

        // Keep sound and spawn requests separate.
        if ((lower.Contains("sound like") || (lower.Contains("play") && lower.Contains("sound"))) && TryFindCreature(text, out var soundCreature))
        {
            TryPlayCreatureSound(player, soundCreature, "ambient", out var soundResult);
            Server.SendMessage(player.Id, "[Carity] " + soundResult);
            return true;
        }

        if ((lower.Contains("spawn") || lower.Contains("summon")) && TryFindCreature(text, out var spawnCreature))
        {
            if (!CanUse(player, "worldedit", out var permissionResult)) Server.SendMessage(player.Id, "[Carity] " + permissionResult);
            else { Server.SpawnCreature(player.Id, spawnCreature, out var spawnResult); Server.SendMessage(player.Id, "[Carity] " + spawnResult); }
            return true;
        }

        // "set" also triggers this branch, but it only fires when TryFindTimeValue succeeds. "set
        // stone 1 2 3" has no time word or clock token, so it falls through to the block branch.
        if ((lower.Contains("time") || lower.Contains("make it") || lower.Contains("set")) && TryFindTimeValue(text, out var timeValue))
        {
            if (!CanUse(player, "weather", out var permissionResult)) Server.SendMessage(player.Id, "[Carity] " + permissionResult);
            else Server.SendMessage(player.Id, "[Carity] " + (Server.SetTimeOfDay(timeValue) ? $"Time set to {timeValue}." : "I could not understand that time."));
            return true;
        }

        if (lower.Contains("place") || lower.Contains("set"))
        {
            var wantedBlock = TryFindBlock(text, out var blockId, out var blockName);
            // Coordinates written in the text win. Otherwise the cell three blocks ahead of the
            // player is used.
            var wantedPosition = TryFindCoordinates(text, out var coordinates)
                ? coordinates
                : PositionInFrontOf(player);
            // Without a recognised block name the method falls through and returns false, so the
            // text goes to the model.
            if (wantedBlock)
            {
                if (!CanUse(player, "worldedit", out var permissionResult)) Server.SendMessage(player.Id, "[Carity] " + permissionResult);
                else
                {
                    var changed = TrySetBlock(wantedPosition, blockId);
                    Server.SendMessage(player.Id, "[Carity] " + (changed ? $"Set ({wantedPosition.X}, {wantedPosition.Y}, {wantedPosition.Z}) to {blockName}." : "I could not place that block there."));
                }
                return true;
            }
        }
        return false;
    }

    private void SetTime(CommandContext command)
    {
        var wanted = string.Join(' ', command.Arguments.Skip(1)).Trim();
        // The usage check comes before the permission check, and the raw text is passed to the
        // server's time parser.
        if (wanted.Length == 0) { command.Reply("Usage: /carity time <noon|dusk|18:00|6:30pm|0..1>"); return; }
        if (!CanUse(command.Player, "weather", out var permissionResult)) { command.Reply(permissionResult); return; }
        command.Reply(Server.SetTimeOfDay(wanted) ? $"Carity set the time to {wanted}." : $"Unknown time: {wanted}");
    }

    private void SetBlock(CommandContext command)
    {
        if (!CanUse(command.Player, "worldedit", out var permissionResult)) { command.Reply(permissionResult); return; }
        if (command.Arguments.Count < 2) { command.Reply("Usage: /carity block <block> [x y z]"); return; }
        var name = command.Arguments[1];
        if (!Server.TryParseBlock(name, out var blockId)) { command.Reply($"Unknown block: {name}"); return; }

        BlockPosition position;
        // All three coordinates must parse. If one is missing or not a number, the cell in front
        // of the player is used instead.
        if (command.Arguments.Count >= 5 && int.TryParse(command.Arguments[2], out var x) && int.TryParse(command.Arguments[3], out var y) && int.TryParse(command.Arguments[4], out var z))
            position = new BlockPosition(x, y, z);
        else position = PositionInFrontOf(command.Player);
        command.Reply(TrySetBlock(position, blockId) ? $"Carity set ({position.X}, {position.Y}, {position.Z}) to {name}." : "Carity could not place that block there.");
    }

    // Only an air cell is set while destruction is off.
    private bool TrySetBlock(BlockPosition position, ushort blockId) =>
        (config.AllowDestruction || Server.GetBlock(position.X, position.Y, position.Z) == 0)
        && Server.SetBlock(position.X, position.Y, position.Z, blockId);

    private void Summon(CommandContext command)
    {
        if (!CanUse(command.Player, "worldedit", out var permissionResult)) { command.Reply(permissionResult); return; }
        var wanted = string.Join(' ', command.Arguments.Skip(1)).Trim();
        if (wanted.Length == 0) { command.Reply("Usage: /carity summon <creature>"); return; }
        Server.SpawnCreature(command.Player.Id, wanted, out var result);
        command.Reply(result);
    }

    /// <summary>
    /// A last word that is a known cue and is not the only word sets the cue. "fat mouse hurt"
    /// gives creature "fat mouse" with cue "hurt", while a lone "hurt" is treated as the creature
    /// name with cue "ambient".
    /// </summary>
    private void Sound(CommandContext command)
    {
        var words = string.Join(' ', command.Arguments.Skip(1)).Trim();
        if (words.Length == 0) { command.Reply("Usage: /carity sound <creature> [ambient|hurt|death|attack]"); return; }
        var cue = "ambient";
        var arguments = words.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (arguments.Length > 1 && arguments[^1] is "ambient" or "hurt" or "warn" or "move" or "death" or "break" or "attack")
        {
            cue = arguments[^1];
            words = string.Join(' ', arguments.Take(arguments.Length - 1));
        }
        TryPlayCreatureSound(command.Player, words, cue, out var message);
        command.Reply(message);
    }

    private bool TryPlayCreatureSound(PluginPlayer player, string creature, string cue, out string message)
    {
        // Normalisation makes "Hollow", "hollow!" and "HOLLOW" all hit this refusal before the
        // server is asked.
        if (NormalizeName(creature) == "hollow")
        {
            message = "Carity does not play Hollow sounds anymore.";
            return false;
        }
        if (Server.TryPlayCreatureSound(player.Id, creature, cue, out message)) return true;
        // The server's error text is replaced with a friendlier line when it says the creature is
        // unknown.
        message = message.Contains("Unknown", StringComparison.OrdinalIgnoreCase) ? "I do not know that creature sound yet." : message;
        return false;
    }

    private bool CanUse(PluginPlayer player, string permission, out string denial)
    {
        // When the config flag is off, every player passes. On success the denial is an empty
        // string.
        if (!config.RequireWorldControlPermission || Server.HasPermission(player.Id, permission)) { denial = ""; return true; }
        denial = $"You need the '{permission}' permission for that.";
        return false;
    }

    private bool TryFindCreature(string text, out string creature)
    {
        // Spaces and punctuation are stripped on both sides, so "fat mouse" in chat matches the
        // name "Fat Mouse". Matching is by substring, so a name inside a longer word also counts.
        var normalized = NormalizeName(text);
        // Match longest names first so "Fat Mouse" wins over "Mouse".
        foreach (var name in Server.CreatureNames.OrderByDescending(n => n.Length))
            if (normalized.Contains(NormalizeName(name), StringComparison.Ordinal)) { creature = name; return true; }
        creature = "";
        return false;
    }

    /// <summary>
    /// Tries word runs of three, then two, then one, left to right, joined without spaces for the
    /// server parser. In "place oak log here" it tests "placeoaklog" and "oakloghere" before
    /// "oaklog". The reported name keeps the spaces.
    /// </summary>
    private bool TryFindBlock(string text, out ushort blockId, out string blockName)
    {
        var words = text.Split(new[] { ' ', ',', '.', '!', '?', ';', ':' }, StringSplitOptions.RemoveEmptyEntries);
        for (var length = Math.Min(3, words.Length); length >= 1; length--)
            for (var start = 0; start + length <= words.Length; start++)
            {
                var phrase = string.Join("", words.Skip(start).Take(length));
                if (Server.TryParseBlock(phrase, out blockId)) { blockName = string.Join(' ', words.Skip(start).Take(length)); return true; }
            }
        blockId = 0; blockName = "";
        return false;
    }

    private static bool TryFindTimeValue(string text, out string value)
    {
        var lower = text.ToLowerInvariant();
        // Named times are checked in list order by substring. "afternoon" comes before "noon", so
        // it wins when present.
        foreach (var word in new[] { "midnight", "morning", "afternoon", "noon", "dawn", "dusk" })
            if (lower.Contains(word, StringComparison.Ordinal)) { value = word; return true; }
        if (lower.Contains("make it day", StringComparison.Ordinal) || lower.Contains("set day", StringComparison.Ordinal)) { value = "noon"; return true; }
        if (lower.Contains("make it night", StringComparison.Ordinal) || lower.Contains("set night", StringComparison.Ordinal)) { value = "midnight"; return true; }
        // Otherwise the first word with a digit and either a colon or an am/pm suffix is taken
        // after trimming punctuation. "set it to 6:30pm!" gives "6:30pm".
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var cleaned = word.Trim(',', '.', '!', '?');
            if (cleaned.Any(char.IsDigit) && (cleaned.Contains(':') || cleaned.EndsWith("am", StringComparison.OrdinalIgnoreCase) || cleaned.EndsWith("pm", StringComparison.OrdinalIgnoreCase))) { value = cleaned; return true; }
        }
        value = ""; return false;
    }

    /// <summary>
    /// Takes the first three integers in order of appearance. "at (5, 64, -3)" gives (5, 64, -3),
    /// while a form like "x=5" does not parse and is skipped.
    /// </summary>
    private static bool TryFindCoordinates(string text, out BlockPosition position)
    {
        var numbers = new List<int>(3);
        foreach (var word in text.Split(new[] { ' ', ',', '(', ')', '[', ']' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (int.TryParse(word, out var number)) numbers.Add(number);
            if (numbers.Count == 3) { position = new BlockPosition(numbers[0], numbers[1], numbers[2]); return true; }
        }
        position = default;
        return false;
    }

    private static BlockPosition PositionInFrontOf(PluginPlayer player)
    {
        // Sine for X and cosine for Z match the Atan2(dx, dz) yaw used elsewhere. Yaw 0 gives the
        // cell 3 blocks toward +Z at foot height.
        var direction = MathF.Sin(player.Yaw);
        var directionZ = MathF.Cos(player.Yaw);
        var x = (int)MathF.Floor(player.X + direction * 3);
        var y = (int)MathF.Floor(player.Y);
        var z = (int)MathF.Floor(player.Z + directionZ * 3);
        return new BlockPosition(x, y, z);
    }

    /// <summary>
    /// Null-tolerant. It keeps only letters and digits, lowercased, so comparisons ignore case,
    /// spaces and punctuation.
    /// </summary>
    private static string NormalizeName(string value) => new string((value ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    /// <summary>
    /// Clears memory, known players, deaths, face and age, then saves. The NPC itself stays in
    /// place.
    /// </summary>
    private void Reset(CommandContext command)
    {
        ageSeconds = 0; phase = FaceMood.Friendly;
        memory.Clear(); knownPlayers.Clear(); deathCount = 0;
        ApplyAppearance(); SaveState();
        command.Reply("Carity's memory and face have been reset.");
    }

    /// <summary>
    /// Pushes the current name and face to the NPC and empties its hand. It does nothing while
    /// npcId is 0.
    /// </summary>
    private void ApplyAppearance()
    {
        if (npcId == 0) return;
        Server.SetNpcName(npcId, DisplayName());
        Server.SetNpcHeldItem(npcId, 0);
        // The rival sets the high bit so the same mood numbers give distinct faces. Curious (2)
        // becomes 130 for the rival and stays 2 for the plain variant.
        Server.SetNpcFace(npcId, evil ? (byte)(128 | (byte)phase) : (byte)phase);
    }

    /// <summary>
    /// The rival's name never changes. Happy, Curious and Friendly all show the plain name.
    /// </summary>
    private string DisplayName() => evil ? "Evil Carity" : phase switch
    {
        FaceMood.Annoyed => "Carity, Annoyed",
        FaceMood.Worried => "Carity, Worried",
        FaceMood.Mischief => "Carity, Smiling",
        FaceMood.Surprised => "Carity, Startled",
        _ => "Carity"
    };

    private void SaveConfig()
    {
        var file = Path.Combine(DataDirectory, "config.json");
        File.WriteAllText(file, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Overwrites state.json with age, face, deaths, up to 40 memory lines and known players.
    /// Cooldowns and the lead target are not saved.
    /// </summary>
    private void SaveState()
    {
        var state = new CompanionState(ageSeconds, phase, deathCount, memory.Take(40).ToList(), knownPlayers.ToList());
        File.WriteAllText(Path.Combine(DataDirectory, "state.json"), JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }
    private sealed record MemoryLine(string Role, string Content);
    private sealed record BlockHit(ushort BlockId, int X, int Y, int Z);
    /// <summary>
    /// The shape OnLoad reads back, so renaming a property here stops older state files from
    /// loading that value.
    /// </summary>
    private sealed record CompanionState(double AgeSeconds, FaceMood Phase, int DeathCount, List<MemoryLine> Memory, List<string> KnownPlayers);

    /// <summary>
    /// Serialized to config.json. Keys missing from the file keep the initial values below.
    /// </summary>
    private sealed class Config
    {
        public bool UseOllama { get; set; } = true;
        public string ModelPath { get; set; } = "Models/carity.gguf";
        public string OllamaUrl { get; set; } = "http://127.0.0.1:11434/api/chat";
        public string OllamaModel { get; set; } = "gemma4:26b";
        public bool AllowDestruction { get; set; }
        /// <summary>
        /// Horizontal blocks Update tries to keep between the NPC and the followed player.
        /// </summary>
        public float FollowDistance { get; set; } = 3.5f;
        public double QuestionCooldownSeconds { get; set; } = 1.5;
        public bool FollowEnabled { get; set; } = true;
        public bool EnableWorldControl { get; set; } = true;
        public bool RequireWorldControlPermission { get; set; } = true;
        /// <summary>
        /// Half-width of the scan cube. The cost grows with the cube of this value.
        /// </summary>
        public int ScanRadius { get; set; } = 16;
        /// <summary>
        /// Block ids ScanNearbyBlocks reports as hits.
        /// </summary>
        public HashSet<ushort> OreBlockIds { get; set; } = new() { 10, 11, 12, 27, 28, 29 };
    }

    /// <summary>
    /// The numeric values are sent as the face byte, saved in state.json and accepted as digits by
    /// TryParseMood, so they must stay stable.
    /// </summary>
    private enum FaceMood
    {
        Friendly = 0,
        Happy = 1,
        Curious = 2,
        Annoyed = 3,
        Worried = 4,
        Mischief = 5,
        Surprised = 6,
    }
}
