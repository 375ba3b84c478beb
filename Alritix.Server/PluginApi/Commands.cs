/*
 * Chat commands a plugin registers, with the context each run receives.
 */
namespace Alritix.PluginApi;

/// <summary>
/// Name and Aliases are matched without case and without a leading slash. Permission only decides
/// whether /help lists the command; Execute must check permissions itself.
/// </summary>
public sealed record PluginCommand(string Name, string Description, Action<CommandContext> Execute, string Usage = "",
    IReadOnlyList<string>? Aliases = null, string? Permission = null)
{
    public IReadOnlyList<string> Aliases { get; init; } = Aliases ?? [];
    /// <summary>
    /// Without a usage text, /help lists the command under its name.
    /// </summary>
    public string Usage { get; init; } = string.IsNullOrEmpty(Usage) ? "/" + Name : Usage;
}

public sealed class CommandContext(PluginPlayer player, IReadOnlyList<string> arguments, string rawInput, Action<string> reply)
{
    public PluginPlayer Player { get; } = player;
    /// <summary>
    /// The words after the command name.
    /// </summary>
    public IReadOnlyList<string> Arguments { get; } = arguments;
    public string RawInput { get; } = rawInput;
    /// <summary>
    /// Sends a server message to the player who ran the command.
    /// </summary>
    public void Reply(string message) => reply(message);
}

/// <summary>
/// A scheduled action; Cancel and Dispose both stop it.
/// </summary>
public interface IPluginTask : IDisposable
{
    bool IsCancelled { get; }
    void Cancel();
}
