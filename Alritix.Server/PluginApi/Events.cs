/*
 * Events the server raises for plugins. Every plugin receives the same args object in load order,
 * so the changes one plugin makes are seen by the next and read back by the server.
 */
namespace Alritix.PluginApi;

/// <summary>
/// Listeners run in ascending order within one plugin; across plugins the load order decides.
/// </summary>
public enum EventPriority
{
    Lowest,
    Low,
    Normal,
    High,
    Highest
}

public abstract class PluginEvent : EventArgs
{
}

public abstract class CancellablePluginEvent : PluginEvent
{
    public bool Cancelled { get; set; }
}

public class PlayerEventArgs(PluginPlayer player) : PluginEvent
{
    public PluginPlayer Player { get; } = player;
}

public sealed class PlayerJoinEventArgs(PluginPlayer player) : PlayerEventArgs(player);

public sealed class PlayerQuitEventArgs(PluginPlayer player) : PlayerEventArgs(player);

/// <summary>
/// A rewritten Message is what the server sends on; a cancelled line is not sent.
/// </summary>
public sealed class ChatEventArgs(PluginPlayer player, string message) : CancellablePluginEvent
{
    public PluginPlayer Player { get; } = player;
    public string Message { get; set; } = message;
    /// <summary>
    /// The same flag as Cancelled.
    /// </summary>
    public bool Cancel { get => Cancelled; set => Cancelled = value; }
}

public sealed class BlockEditEventArgs(PluginPlayer player, BlockPosition position, ushort previousBlock, ushort newBlock)
    : CancellablePluginEvent
{
    public PluginPlayer Player { get; } = player;
    public BlockPosition Position { get; } = position;
    public ushort PreviousBlock { get; } = previousBlock;
    public ushort NewBlock { get; set; } = newBlock;
    /// <summary>
    /// Shown to the player when the edit is cancelled, instead of the server's own text.
    /// </summary>
    public string? DenialMessage { get; set; }
    public bool BypassPermissions { get; set; }
    public bool BypassClaims { get; set; }
}

public sealed class SignEditEventArgs(PluginPlayer player, BlockPosition position, string[] lines) : CancellablePluginEvent
{
    public PluginPlayer Player { get; } = player;
    public BlockPosition Position { get; } = position;
    public string[] Lines { get; set; } = lines;
    public string? DenialMessage { get; set; }
}

public sealed class PlayerDamageEventArgs(PluginPlayer player, int damage, string cause) : CancellablePluginEvent
{
    public PluginPlayer Player { get; } = player;
    public int Damage { get; set; } = damage;
    public string Cause { get; } = cause;
}

public sealed class PlayerAttackEventArgs(PluginPlayer attacker, PluginPlayer target, int heldItemId) : CancellablePluginEvent
{
    public PluginPlayer Attacker { get; } = attacker;
    public PluginPlayer Target { get; } = target;
    public int HeldItemId { get; } = heldItemId;
}

public sealed class PlayerDeathEventArgs(PluginPlayer player, string cause) : CancellablePluginEvent
{
    public PluginPlayer Player { get; } = player;
    public string Cause { get; } = cause;
}

public sealed class NpcInteractEventArgs(PluginPlayer player, int npcId, string npcName, int heldItemId) : CancellablePluginEvent
{
    public PluginPlayer Player { get; } = player;
    public int NpcId { get; } = npcId;
    public string NpcName { get; } = npcName;
    public int HeldItemId { get; } = heldItemId;
}

public sealed class TickEventArgs(float elapsedSeconds) : PluginEvent
{
    public float ElapsedSeconds { get; } = elapsedSeconds;
}

/// <summary>
/// Lets plugins set the description and hover lines of the public server status.
/// </summary>
public sealed class ServerStatusEventArgs(int onlinePlayers, int maxPlayers) : PluginEvent
{
    public int OnlinePlayers { get; } = onlinePlayers;
    public int MaxPlayers { get; } = maxPlayers;
    public string? Description { get; set; }
    public List<string> HoverLines { get; set; } = new();
}
