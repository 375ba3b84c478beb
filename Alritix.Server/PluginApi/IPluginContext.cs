/*
 * What the server offers each enabled plugin: its data folder, players, events, commands, tasks,
 * chunks, blocks, regions, creatures, NPCs and logging. Player ids match a player's uid or name.
 */
namespace Alritix.PluginApi;

public interface IPluginContext
{
    string ApiVersion { get; }
    string DataDirectory { get; }
    string ServerRole { get; }
    string Minigame { get; }
    IReadOnlyCollection<PluginPlayer> OnlinePlayers { get; }
    event EventHandler<PlayerEventArgs>? PlayerJoined;
    event EventHandler<PlayerEventArgs>? PlayerLeft;
    event EventHandler<ChatEventArgs>? PlayerChat;
    event EventHandler<TickEventArgs>? ServerTick;
    /// <summary>
    /// Throws InvalidOperationException when a name is reserved by the server or already taken.
    /// </summary>
    void RegisterCommand(PluginCommand command);
    /// <summary>
    /// The listener also receives events derived from TEvent; disposing the result removes it.
    /// </summary>
    IDisposable RegisterListener<TEvent>(Action<TEvent> listener, EventPriority priority = EventPriority.Normal, bool ignoreCancelled = false)
        where TEvent : PluginEvent;
    /// <summary>
    /// Tasks run on the server tick: RunTask on the next one, the others after their delay.
    /// </summary>
    IPluginTask RunTask(Action action);
    IPluginTask RunTaskLater(TimeSpan delay, Action action);
    IPluginTask RunTaskTimer(TimeSpan delay, TimeSpan period, Action action);
    void Broadcast(string message);
    bool SendMessage(string playerId, string message);
    bool HasPermission(string playerId, string permission);
    BlockRegion? GetSelection(string playerId);
    PluginChunkPosition? GetHomeChunk(string playerId);
    IReadOnlyCollection<PluginChunkPosition> GetClaimedChunks(string playerId);
    bool SetHomeChunk(string playerId, PluginChunkPosition chunk);
    bool IsChunkClaimed(PluginChunkPosition chunk);
    bool ClaimChunk(string playerId, PluginChunkPosition chunk);
    bool ReleaseChunk(string playerId, PluginChunkPosition chunk);
    bool EnsureChunk(PluginChunkPosition chunk);
    void SaveWorld();
    PluginPlayer? GetPlayer(string playerId);
    bool TeleportPlayer(string playerId, PluginLocation location);
    bool SetGameMode(string playerId, PluginGameMode gameMode);
    bool SetDisguise(string playerId, ushort blockId);
    int GetHealth(string playerId);
    bool SetHealth(string playerId, int health);
    int GetItemCount(string playerId, int itemId);
    bool SetItemCount(string playerId, int itemId, int count);
    bool ClearInventory(string playerId);
    bool ClearArmor(string playerId);
    int GetContainerItemCount(BlockPosition position, int itemId);
    bool SetContainerItemCount(BlockPosition position, int itemId, int count);
    bool ClearContainer(BlockPosition position);
    ushort GetBlock(int x, int y, int z);
    bool SetBlock(int x, int y, int z, ushort blockId);
    bool TryParseBlock(string name, out ushort blockId);
    /// <summary>
    /// Regions above 1,000,000 blocks are refused.
    /// </summary>
    RegionSnapshot CaptureRegion(BlockRegion region);
    void RestoreRegion(RegionSnapshot snapshot);
    bool SetTimeOfDay(string value);
    IReadOnlyList<string> CreatureNames { get; }
    bool SpawnCreature(string playerId, string creatureName, out string message);
    bool TryPlayCreatureSound(string playerId, string creatureName, string cue, out string message);
    IReadOnlyCollection<PluginNpc> Npcs { get; }
    PluginNpc? GetNpc(int npcId);
    /// <summary>
    /// Returns the new NPC's id, or 0 when it could not be spawned.
    /// </summary>
    int SpawnNpc(string name, PluginNpcType type, PluginLocation location);
    bool RemoveNpc(int npcId);
    bool MoveNpc(int npcId, PluginLocation location);
    bool SetNpcLook(int npcId, float yaw);
    bool SetNpcName(int npcId, string name);
    bool SetNpcHeldItem(int npcId, int itemId);
    bool SetNpcFace(int npcId, byte face);
    void Log(string message);
}

/// <summary>
/// A client mod offered to players when they join.
/// </summary>
public sealed record PluginClientMod(string Id, string Name, string Version, string DownloadUrl, string Sha256, string RuntimeIdentifier);

/// <summary>
/// Client mod calls; the server's context implements this next to IPluginContext.
/// </summary>
public interface IPluginClientMods
{
    int GamePort { get; }
    IDisposable RegisterClientMod(PluginClientMod mod);
    /// <summary>
    /// The id is the player's uid; a name reaches no one and returns false.
    /// </summary>
    bool SendModMessage(string id, string channel, byte[] payload);
}
