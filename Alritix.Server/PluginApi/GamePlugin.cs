/*
 * The plugin contract. The server creates the plugin, attaches its context when the plugin is a
 * bootstrap one, calls OnLoad for a GamePlugin, then OnEnable, and OnDisable when it stops.
 */
namespace Alritix.PluginApi;

public interface IGamePlugin
{
    string Name { get; }
    string Version { get; }
    void OnEnable(IPluginContext context);
    void OnDisable();
}

/// <summary>
/// Plugins implementing this get their context before any lifecycle call.
/// </summary>
public interface IPluginBootstrap
{
    void Attach(IPluginContext context);
}

/// <summary>
/// Base class for plugins: the attached context is Server, ready from OnLoad on.
/// </summary>
public abstract class GamePlugin : IGamePlugin, IPluginBootstrap
{
    private IPluginContext? server;
    public abstract string Name { get; }
    public abstract string Version { get; }
    protected IPluginContext Server => server ?? throw new InvalidOperationException("The plugin is not attached to a server yet.");
    protected string DataDirectory => Server.DataDirectory;
    public virtual void OnLoad() { }
    public virtual void OnEnable() { }
    public virtual void OnDisable() { }
    void IPluginBootstrap.Attach(IPluginContext context) => server = context;
    void IGamePlugin.OnEnable(IPluginContext context)
    {
        server ??= context;
        OnEnable();
    }
}
