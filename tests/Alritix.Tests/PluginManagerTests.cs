/*
 * Loads EchoPlugin from this test assembly through a PluginManager rooted in a temp folder, then
 * drives it as the server would. Commands go through TryExecuteCommand with Ann as sender, and
 * chat goes through PlayerChat. Each test's manifest is written before LoadAll, so it alone
 * decides whether the plugin is refused.
 */
using Alritix;
using Alritix.PluginApi;
using Xunit;

/// <summary>
/// Loaded by the tests below from this test assembly, as an external plugin in its own load context.
/// </summary>
public sealed class EchoPlugin : GamePlugin
{
    public override string Name => "Echo";
    public override string Version => "1.0";
    public override void OnEnable()
    {
        // The alias is registered as " /Parrot" but run as "parrot", so the manager must trim the
        // space, drop the slash and match case-insensitively.
        Server.RegisterCommand(new("echo", "Repeats the words", c => c.Reply(string.Join(' ', c.Arguments)), Aliases: [" /Parrot"]));
        Server.RegisterCommand(new("mute", "Stops the echo", c => c.Reply("muted"), Permission: "echo.mute"));
        Server.RegisterListener<ChatEventArgs>(e => e.Cancelled = e.Message.Contains("spam"));
    }
}

public class PluginManagerTests
{
    private static readonly PluginPlayer Ann = new("u1", "Ann", 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// An NPC host that reports no NPCs and refuses every change, so the plugin API has a host to
    /// call.
    /// </summary>
    private sealed class NoNpcs : IPluginNpcHost
    {
        public IReadOnlyCollection<PluginNpc> Npcs() => [];
        public PluginNpc GetNpc(int npcId) => null;
        public int SpawnNpc(string name, PluginNpcType type, PluginLocation location) => 0;
        public bool RemoveNpc(int npcId) => false;
        public bool MoveNpc(int npcId, PluginLocation location) => false;
        public bool SetNpcLook(int npcId, float yaw) => false;
        public bool SetNpcName(int npcId, string name) => false;
        public bool SetNpcHeldItem(int npcId, int itemId) => false;
        public bool SetNpcFace(int npcId, byte face) => false;
    }

    /// <summary>
    /// Installs plugin.yml (main: this test assembly unless the manifest names one) in a fresh plugin
    /// root and loads every plugin found there.
    /// </summary>
    private static PluginManager Load(string manifest)
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "Echo"));
        File.WriteAllText(Path.Combine(root, "Echo", "plugin.yml"),
            "name: Echo\nversion: 1.0\n" + (manifest.Contains("main:") ? "" : "main: " + typeof(EchoPlugin).Assembly.Location + "\n") + manifest);
        var manager = new PluginManager(root, root, "survival", "", () => [], null, null, (player, node) => false, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, new NoNpcs());
        manager.LoadAll();
        return manager;
    }

    private static string Run(PluginManager manager, string line)
    {
        var words = line.Split(' ');
        string reply = null;
        // The first word, lowercased, is the command and the rest are its arguments. The result is
        // the last reply sent, or "unhandled" when TryExecuteCommand returns false.
        return manager.TryExecuteCommand(words[0].ToLowerInvariant(), Ann, "/" + line, words[1..], r => reply = r) ? reply : "unhandled";
    }

    [Fact]
    public void ExternalPluginIsLoadedAndItsCommandRunsByNameAndAlias()
    {
        using var manager = Load("api-version: 2.4");
        Assert.Equal("hi there", Run(manager, "echo hi there"));
        Assert.Equal("again", Run(manager, "PARROT again"));
        // Ann lacks echo.mute, so help lists only echo and mute gets the refusal text.
        Assert.Equal("echo", Assert.Single(manager.GetHelpCommands("Ann")).Name);
        Assert.Equal("You don't have permission to use /mute.", Run(manager, "mute"));
    }

    /// <summary>
    /// API 2.5, a missing api-version and a main DLL that does not exist must each leave echo
    /// unregistered. API 2.4 and 2.0 load in the other tests.
    /// </summary>
    [Theory]
    [InlineData("api-version: 2.5")]
    [InlineData("")]
    [InlineData("main: Missing.dll\napi-version: 2.4")]
    public void PluginWithBadApiVersionOrMissingMainIsRefused(string manifest)
    {
        using var manager = Load(manifest);
        Assert.Equal("unhandled", Run(manager, "echo hi"));
    }

    [Fact]
    public void ChatListenerCancelsTheLine()
    {
        using var manager = Load("api-version: 2.0");
        var spam = "buy spam";
        var hello = "hello";
        Assert.False(manager.PlayerChat(Ann, ref spam));
        Assert.True(manager.PlayerChat(Ann, ref hello));
    }
}
