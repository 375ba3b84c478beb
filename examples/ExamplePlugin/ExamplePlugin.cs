/*
 * A minimal external plugin: greets joining players, answers /hello and turns "!shout <text>"
 * chat lines into capitals.
 */
using Alritix.PluginApi;

namespace ExamplePlugin;

public sealed class ExamplePlugin : GamePlugin
{
    public override string Name => "Example";
    public override string Version => "1.0";

    public override void OnEnable()
    {
        Server.RegisterListener<PlayerJoinEventArgs>(e => Server.SendMessage(e.Player.Id, $"Welcome, {e.Player.Name}! Try /hello."));
        Server.RegisterListener<ChatEventArgs>(e =>
        {
            if (e.Message.StartsWith("!shout ")) e.Message = e.Message[7..].ToUpperInvariant();
        });
        Server.RegisterCommand(new("hello", "Says hello", c => c.Reply($"Hello, {c.Player.Name}! {Server.OnlinePlayers.Count} player(s) online.")));
        Server.Log("Example plugin enabled.");
    }
}
