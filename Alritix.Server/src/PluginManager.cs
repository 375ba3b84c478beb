/*
 * Installs, loads and hosts server plugins, and routes server activity to them. LoadAll and Reload
 * run the same pipeline. InstallArchives unpacks and checks zip packages in the plugin root, the
 * built-in plugins are created in-process, and Discover plus LoadCandidates load each external
 * assembly into its own collectible load context in dependency order. Each enabled plugin gets a
 * PluginContext that forwards world, player, creature and NPC calls to the constructor's delegates
 * and keeps that plugin's listeners, scheduled tasks and client mod offers. The server then drives
 * plugins through the event methods, Tick and TryExecuteCommand, which all read the shared loaded
 * list and command table, and DisableAll empties both before any fresh load.
 */
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Alritix.PluginApi;
using System.IO.Compression;
using System.Security.Cryptography;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Alritix.Tests")]

namespace Alritix;

/// <summary>
/// Disposing the manager disables every plugin and unloads their load contexts; Reload reuses the
/// same instance for a fresh load.
/// </summary>
sealed class PluginManager:IDisposable
{
    /// <summary>
    /// API version offered to plugins; a plugin's requested version is accepted only with the same
    /// major number and a value not above this one.
    /// </summary>
    private const string ApiVersion = "2.4";
    /// <summary>
    /// Upper bound on the number of entries a plugin zip may list, directory entries included; an
    /// archive with no entries is rejected too.
    /// </summary>
    private const int MaxArchiveEntries = 512;
    /// <summary>
    /// Limit of 256 MiB on the uncompressed sizes declared by archive entries, applied both to each
    /// entry and to their running sum.
    /// </summary>
    private const long MaxArchiveBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Absolute plugin folder holding zip packages, installed plugin folders, bare DLLs and the
    /// temporary install folders; its parent also receives the backup folder.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// Absolute folder under which each plugin gets its own data subfolder, named by SafeName from
    /// the plugin name.
    /// </summary>
    private readonly string dataRoot;
    private readonly string serverRole;
    private readonly string minigame;
    /// <summary>
    /// The delegates from here on implement the plugin API; PluginContext forwards each call to
    /// them unchanged, so results for unknown ids or positions are whatever the server's delegate
    /// returns.
    /// </summary>
    private readonly Func<IReadOnlyCollection<PluginPlayer>> players;
    private readonly Action<string> broadcast;
    private readonly Func<string, string, bool> sendMessage;
    private readonly Func<string, string, bool> hasPermission;
    private readonly Func<string, BlockRegion?> getSelection;
    private readonly Func<string, PluginChunkPosition?> getHomeChunk;
    private readonly Func<string, IReadOnlyCollection<PluginChunkPosition>> getClaimedChunks;
    private readonly Func<string, PluginChunkPosition, bool> setHomeChunk;
    private readonly Func<PluginChunkPosition, bool> isChunkClaimed;
    private readonly Func<string, PluginChunkPosition, bool> claimChunk;
    private readonly Func<string, PluginChunkPosition, bool> releaseChunk;
    private readonly Func<PluginChunkPosition, bool> ensureChunk;
    private readonly Action saveWorld;
    private readonly Func<string, PluginPlayer> getPlayer;
    private readonly Func<string, PluginLocation, bool> teleportPlayer;
    private readonly Func<string, PluginGameMode, bool> setGameMode;
    private readonly Func<string, ushort, bool> setDisguise;
    private readonly Func<string, int> getHealth;
    private readonly Func<string, int, bool> setHealth;
    private readonly Func<string, int, int> getItemCount;
    private readonly Func<string, int, int, bool> setItemCount;
    private readonly Func<string, bool> clearInventory;
    private readonly Func<string, bool> clearArmor;
    private readonly Func<BlockPosition, int, int> getContainerItemCount;
    private readonly Func<BlockPosition, int, int, bool> setContainerItemCount;
    private readonly Func<BlockPosition, bool> clearContainer;
    private readonly Func<int, int, int, ushort> getBlock;
    private readonly Func<int, int, int, ushort, bool> setBlock;
    private readonly TryParsePluginBlock tryParseBlock;
    private readonly Func<BlockRegion, RegionSnapshot> captureRegion;
    private readonly Action<RegionSnapshot> restoreRegion;
    private readonly Func<string, bool> setTimeOfDay;
    private readonly Func<IReadOnlyList<string>> creatureNames;
    private readonly SpawnPluginCreature spawnCreature;
    private readonly PlayPluginCreatureSound playCreatureSound;
    /// <summary>
    /// The only required host object: the constructor throws if it is null, while the delegates are
    /// stored without checks.
    /// </summary>
    private readonly IPluginNpcHost npcs;
    /// <summary>
    /// Shown to plugins as GamePort; stays 0 when the caller passes no port.
    /// </summary>
    private readonly int gamePort;
    /// <summary>
    /// When null, SendModMessage in every context returns false.
    /// </summary>
    private readonly Func<string, string, byte[], bool>? sendModMessage;
    /// <summary>
    /// When null, client mod offers are still collected per plugin but never sent to players.
    /// </summary>
    private readonly Action<string, ClientModOffer[]>? sendModOffers;
    /// <summary>
    /// Out-parameter signatures that Func cannot express, used for block name parsing and the two
    /// creature calls.
    /// </summary>
    internal delegate bool TryParsePluginBlock(string name, out ushort blockId);
    internal delegate bool SpawnPluginCreature(string playerId, string creatureName, out string message);
    internal delegate bool PlayPluginCreatureSound(string playerId, string creatureName, string cue, out string message);
    /// <summary>
    /// Set by LoadAll and Reload and read only by LoadBuiltInCarity to decide which built-in
    /// instances to create.
    /// </summary>
    private bool builtInCarityEnabled;
    private bool builtInEvilCarityEnabled;
    /// <summary>
    /// Maps every command name and alias, lowercased and compared without case, to its
    /// registration, so several keys can share one RegisteredCommand.
    /// </summary>
    private readonly Dictionary<string, RegisteredCommand> commands =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Enabled plugins in load order; every event walks it front to back and DisableAll walks it
    /// backwards.
    /// </summary>
    private readonly List<LoadedPlugin> loaded = new();

    /// <summary>
    /// Constructor del PluginManager: carga directorios de trabajo y enlaza dentro
    /// de el todas las interfaces necesarias para comunicarse con el servidor
    /// </summary>
    internal PluginManager(
        string root,
        string dataRoot,
        string serverRole,
        string minigame,
        Func<IReadOnlyCollection<PluginPlayer>> players,
        Action<string> broadcast,
        Func<string, string, bool> sendMessage,
        Func<string, string, bool> hasPermission,
        Func<string, BlockRegion?> getSelection,
        Func<string, PluginChunkPosition?> getHomeChunk,
        Func<string, IReadOnlyCollection<PluginChunkPosition>> getClaimedChunks,
        Func<string, PluginChunkPosition, bool> setHomeChunk,
        Func<PluginChunkPosition, bool> isChunkClaimed,
        Func<string, PluginChunkPosition, bool> claimChunk,
        Func<string, PluginChunkPosition, bool> releaseChunk,
        Func<PluginChunkPosition, bool> ensureChunk,
        Action saveWorld,
        Func<string, PluginPlayer> getPlayer,
        Func<string, PluginLocation, bool> teleportPlayer,
        Func<string, PluginGameMode, bool> setGameMode,
        Func<string, ushort, bool> setDisguise,
        Func<string, int> getHealth,
        Func<string, int, bool> setHealth,
        Func<string, int, int> getItemCount,
        Func<string, int, int, bool> setItemCount,
        Func<string, bool> clearInventory,
        Func<string, bool> clearArmor,
        Func<BlockPosition, int, int> getContainerItemCount,
        Func<BlockPosition, int, int, bool> setContainerItemCount,
        Func<BlockPosition, bool> clearContainer,
        Func<int, int, int, ushort> getBlock,
        Func<int, int, int, ushort, bool> setBlock,
        TryParsePluginBlock tryParseBlock,
        Func<BlockRegion, RegionSnapshot> captureRegion,
        Action<RegionSnapshot> restoreRegion,
        Func<string, bool> setTimeOfDay,
        Func<IReadOnlyList<string>> creatureNames,
        SpawnPluginCreature spawnCreature,
        PlayPluginCreatureSound playCreatureSound,
        IPluginNpcHost npcs,
        int gamePort = 0,
        Func<string, string, byte[], bool>? sendModMessage = null,
        Action<string, ClientModOffer[]>? sendModOffers = null)
    {
        // Both folders are made absolute once here, so the path comparisons during installation
        // work on full paths; a null role or minigame reaches plugins as an empty string.
        this.gamePort = gamePort;
        this.sendModMessage = sendModMessage;
        this.sendModOffers = sendModOffers;
        this.root = Path.GetFullPath(root);
        this.dataRoot = Path.GetFullPath(dataRoot);
        this.serverRole = serverRole ?? "";
        this.minigame = minigame ?? "";
        this.players = players;
        this.broadcast = broadcast;
        this.sendMessage = sendMessage;
        this.hasPermission = hasPermission;
        this.getSelection = getSelection;
        this.getHomeChunk = getHomeChunk;
        this.getClaimedChunks = getClaimedChunks;
        this.setHomeChunk = setHomeChunk;
        this.isChunkClaimed = isChunkClaimed;
        this.claimChunk = claimChunk;
        this.releaseChunk = releaseChunk;
        this.ensureChunk = ensureChunk;
        this.saveWorld = saveWorld;
        this.getPlayer = getPlayer;
        this.teleportPlayer = teleportPlayer;
        this.setGameMode = setGameMode;
        this.setDisguise = setDisguise;
        this.getHealth = getHealth;
        this.setHealth = setHealth;
        this.getItemCount = getItemCount;
        this.setItemCount = setItemCount;
        this.clearInventory = clearInventory;
        this.clearArmor = clearArmor;
        this.getContainerItemCount = getContainerItemCount;
        this.setContainerItemCount = setContainerItemCount;
        this.clearContainer = clearContainer;
        this.getBlock = getBlock;
        this.setBlock = setBlock;
        this.tryParseBlock = tryParseBlock;
        this.captureRegion = captureRegion;
        this.restoreRegion = restoreRegion;
        this.setTimeOfDay = setTimeOfDay;
        this.creatureNames = creatureNames;
        this.spawnCreature = spawnCreature;
        this.playCreatureSound = playCreatureSound;
        this.npcs = npcs ?? throw new ArgumentNullException(nameof(npcs));
    }

    /// <summary>
    /// Activa los mods integrados y carga los plugins del directorio principal
    /// definidos por su plugin.yml
    /// </summary>
    public void LoadAll(bool enableBuiltInCarity = false, bool enableBuiltInEvilCarity = false)
    {
        // The flags are stored first because LoadBuiltInCarity reads these fields rather than
        // taking parameters.
        builtInCarityEnabled = enableBuiltInCarity;
        builtInEvilCarityEnabled = enableBuiltInEvilCarity;
        // Both folders are created so a first start with nothing installed still succeeds and just
        // reports that no plugins were found.
        Directory.CreateDirectory(root);
        Directory.CreateDirectory(dataRoot);
        // Archives are installed before discovery so a package dropped in is loaded in this same
        // call; built-ins come next, so an external plugin listing a built-in's name in depend
        // finds it already in loaded.
        InstallArchives();
        LoadBuiltInCarity();
        LoadCandidates(ExternalCandidates());
        Console.WriteLine(loaded.Count == 0
            ? $"No server plugins found in {root}."
            : $"Enabled {loaded.Count} server plugin(s): {string.Join(", ", loaded.Select(p => p.Manifest.Name + " v" + p.Manifest.Version))}");
    }
    /// <summary>
    /// Recarga mods y plugins sin reiniciar el servidor
    /// </summary>
    public string Reload(bool enableBuiltInCarity, bool enableBuiltInEvilCarity = false)
    {
        // Kept only for the summary: 2 before and 3 after gives "Reloaded plugins: 3 enabled
        // (previously 2)."; with 0 before the text ends at "enabled.".
        int previous = loaded.Count;
        // Everything is disabled first; otherwise Load would reject each plugin as already enabled
        // and Register would reject its commands as already registered.
        DisableAll();
        builtInCarityEnabled = enableBuiltInCarity;
        builtInEvilCarityEnabled = enableBuiltInEvilCarity;
        InstallArchives();
        LoadBuiltInCarity();
        LoadCandidates(ExternalCandidates());
        // Online players get the rebuilt offer list at once, since offers otherwise go out only
        // when a player joins.
        foreach (var player in players()) SendClientModOffers(player.Id);
        return $"Reloaded plugins: {loaded.Count} enabled{(previous == 0 ? "." : $" (previously {previous}).")}";
    }

    /// <summary>
    /// Selecciona los paquetes externos descubiertos.
    /// Si es Carity lo omite ya que usa las rutinas internamente
    /// </summary>
    /// <returns>Lista de plugins externos detectados</returns>
    private IReadOnlyCollection<PluginCandidate> ExternalCandidates()
    {
        // Discover yields lazily, so ToList runs the folder scan once and both the log loop and
        // the filter reuse its result.
        var candidates = Discover().ToList();
        foreach (var skipped in candidates.Where(IsLegacyCarity))
            Console.WriteLine("[plugins] Skipping installed " + skipped.Manifest.Name +
                "; use carity=on in server.cfg for built-in Carity.");
        // Matching packages are dropped whether or not the built-in switch is on.
        return candidates.Where(c => !IsLegacyCarity(c)).ToList();
    }

    /// <summary>
    /// Indica si el candidato es una instalación externa de Carity
    /// </summary>
    private static bool IsLegacyCarity(PluginCandidate candidate) =>
        candidate.Manifest.Name.Equals("CarityCompanion", StringComparison.OrdinalIgnoreCase) ||
        candidate.Manifest.Name.Equals("EvilCarityCompanion", StringComparison.OrdinalIgnoreCase) ||
        Path.GetFileNameWithoutExtension(candidate.AssemblyPath)
            .Equals("Alritix.Plugins.HollowCompanion", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Carga las instancias integradas de Carity habilitadas y, si hay dos, las enlaza como rivales
    /// </summary>
    private void LoadBuiltInCarity()
    {
        // Each enabled variant is created separately; a failure in one leaves the other running.
        if (builtInCarityEnabled) LoadBuiltInCarity(false);
        if (builtInEvilCarityEnabled) LoadBuiltInCarity(true);
        // Only instances that reached loaded are counted, so rivals are linked only when both
        // variants enabled successfully; with just one, no link is made.
        var built = loaded.Select(p => p.Instance).OfType<Alritix.Plugins.HollowCompanion.HollowCompanionPlugin>().ToArray();
        if (built.Length == 2) { built[0].SetRival(built[1]); built[1].SetRival(built[0]); }
    }
    private void LoadBuiltInCarity(bool evil)
    {
        // Built-ins are constructed directly in the server's own load context, so their
        // LoadedPlugin gets no load context and DisableAll has nothing to unload for them.
        var plugin = new Alritix.Plugins.HollowCompanion.HollowCompanionPlugin(true, evil, CarityCpuInference.InferAsync);
        // A manifest is built in code so built-ins show up in logs and satisfy other plugins'
        // dependencies by Name; it always requests the server's own API version.
        var manifest = new PluginManifest(plugin.Name, plugin.Version, "Alritix", plugin.GetType().FullName ?? plugin.Name,
            ApiVersion, Array.Empty<string>(), Array.Empty<string>());
        PluginContext? context = null;
        // Snapshot of command keys, so only the commands this instance registers are removed if
        // enabling fails.
        var commandsBeforeLoad = commands.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Data folder under dataRoot, falling back to CarityCompanion when the plugin name has
            // no usable characters.
            var directory = Path.Combine(dataRoot, SafeName(plugin.Name, "CarityCompanion"));
            Directory.CreateDirectory(directory);
            context = new PluginContext(this, plugin.Name, directory);
            ((IPluginBootstrap)plugin).Attach(context);
            // Attach runs before OnLoad and OnEnable, which take no arguments here and so depend
            // on the context attached just before.
            plugin.OnLoad();
            plugin.OnEnable();
            loaded.Add(new LoadedPlugin(null!, plugin, context, manifest));
            Console.WriteLine($"[plugins] Enabled built-in {plugin.Name} v{plugin.Version}.");
        }
        catch (Exception ex)
        {
            // Rollback removes every key absent before this attempt, aliases included, then drops
            // the context's listeners and tasks; the instance never reaches loaded.
            foreach (var command in commands.Keys.Where(k => !commandsBeforeLoad.Contains(k)).ToArray())
                commands.Remove(command);
            context?.Dispose();
            Console.WriteLine("[plugins] Could not enable built-in Carity: " + Unwrap(ex).Message);
        }
    }

    /// <summary>
    /// Carga una lista de plugins candidatos resolviendo dependencias duras,
    /// y si alguno falta o hay ciclos aborta con una advertencia
    /// </summary>
    /// <param name="candidates">Lista de candidatos</param>
    private void LoadCandidates(IReadOnlyCollection<PluginCandidate> candidates)
    {
        // Resolve hard dependencies but keep startup non-fatal and independent plugins working.
        var pending = new List<PluginCandidate>(candidates);
        // Each pass loads every candidate whose hard dependencies are all in loaded; loaded is
        // checked live, so a dependency loaded earlier in the same pass counts. Example: A depends
        // on B and is listed first; pass one skips A and loads B, pass two loads A.
        while (pending.Count > 0)
        {
            var progress = false;
            foreach (var candidate in pending.ToArray())
            {
                // A depend name matching neither another candidate nor an enabled plugin can never
                // be satisfied, so the candidate is dropped at once; names are compared without
                // case.
                if (candidate.Manifest.Depend.Any(d => !candidates.Any(c => c.Manifest.Name.Equals(d, StringComparison.OrdinalIgnoreCase)) &&
                    !loaded.Any(p => p.Manifest.Name.Equals(d, StringComparison.OrdinalIgnoreCase))))
                {
                    Console.WriteLine("[plugins] Could not load " + candidate.Manifest.Name + ": missing dependency.");
                    pending.Remove(candidate);
                    continue;
                }

                // Ready when no dependency is missing from loaded. Load may still fail; the
                // candidate is removed and counted as progress anyway, so its dependents stay
                // pending until a pass with no progress ends the loop.
                if (!candidate.Manifest.Depend.Any(d => !loaded.Any(p => p.Manifest.Name.Equals(
                        d, StringComparison.OrdinalIgnoreCase))))
                {
                    Load(candidate);
                    pending.Remove(candidate);
                    progress = true;
                }
            }

            // Once a whole pass loads nothing, later passes cannot either, so the rest are
            // reported: A and B depending on each other, or a dependent of a plugin whose Load
            // failed, end up here.
            if (!progress)
            {
                foreach (var candidate in pending)
                    Console.WriteLine("[plugins] Could not load " + candidate.Manifest.Name + ": dependency cycle or failed dependency.");
                break;
            }
        }
    }

    /// <summary>
    /// Instala los paquetes .zip dentro de la carpeta virtual del servidor, manteniendo
    /// así el código de los plugins ajenos a los archivos por defecto del servidor
    /// </summary>
    private void InstallArchives()
    {
        // Only zips directly in root are processed, each on its own. The zip stays in place, so
        // every later start or reload processes it again and it reaches UpdateExistingPlugin,
        // which skips it unless its version is newer.
        foreach (var archivePath in Directory.EnumerateFiles(root, "*.zip", SearchOption.TopDirectoryOnly))
        {
            // Unique scratch folder inside root, which keeps the later Directory.Move within one
            // volume; finally deletes it whatever the outcome.
            var temporaryDirectory = Path.Combine(root, ".install-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var input = File.OpenRead(archivePath))
                using (var archive = new ZipArchive(input, ZipArchiveMode.Read))
                {
                    // First check: the entry count, directories included, must be from 1 to 512.
                    if (archive.Entries.Count == 0 || archive.Entries.Count > MaxArchiveEntries)
                        throw new InvalidDataException($"archive must contain between 1 and {MaxArchiveEntries} entries");
                    // Second check, before anything is written, on the declared uncompressed
                    // lengths. Example: entries of 200 MiB and 100 MiB each pass alone, but the
                    // running total reaches 300 MiB and the archive is rejected.
                    // NormalizeArchivePath already throws here for unsafe names.
                    long total = 0;
                    foreach (var entry in archive.Entries)
                    {
                        if (NormalizeArchivePath(entry.FullName).Length == 0) continue;
                        if (entry.Length > MaxArchiveBytes || (total += entry.Length) > MaxArchiveBytes)
                            throw new InvalidDataException($"uncompressed content exceeds {MaxArchiveBytes / 1024 / 1024} MiB");
                    }
                    // The scratch folder is created only after both checks pass, so rejected
                    // archives write nothing.
                    Directory.CreateDirectory(temporaryDirectory);
                    foreach (var entry in archive.Entries)
                    {
                        var relative = NormalizeArchivePath(entry.FullName);
                        if (relative.Length == 0) continue;
                        // Each destination is resolved to a full path and must stay inside the
                        // scratch folder, on top of the segment checks in NormalizeArchivePath.
                        var destination = Path.GetFullPath(Path.Combine(temporaryDirectory, relative));
                        if (!IsWithin(temporaryDirectory, destination))
                            throw new InvalidDataException("archive contains a path outside its installation directory");
                        // Names ending in a slash or backslash are directory entries and only
                        // create a folder.
                        if (entry.FullName.EndsWith("/", StringComparison.Ordinal) ||
                            entry.FullName.EndsWith("\\", StringComparison.Ordinal))
                        {
                            Directory.CreateDirectory(destination);
                        }
                        else
                        {
                            // Parent folders are created because a file entry can come before its
                            // directory entry or have none; with overwrite false, two entries
                            // mapping to one file fail the archive.
                            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                            entry.ExtractToFile(destination, overwrite: false);
                        }
                    }
                }

                // The folder holding the single plugin.yml becomes the package root, so a zip may
                // keep its files at top level or inside one folder.
                var manifests = Directory.GetFiles(temporaryDirectory, "plugin.yml", SearchOption.AllDirectories);
                if (manifests.Length != 1)
                    throw new InvalidDataException("archive must contain exactly one plugin.yml");

                var incoming = PluginManifest.Read(manifests[0]);
                var incomingDirectory = Path.GetFullPath(Path.GetDirectoryName(manifests[0])!);
                // main is resolved against the manifest's folder and must both lie inside it and
                // exist.
                var mainAssembly = Path.GetFullPath(Path.Combine(incomingDirectory, incoming.Main));
                if (!IsWithin(incomingDirectory, mainAssembly) || !File.Exists(mainAssembly))
                    throw new InvalidDataException($"main assembly '{incoming.Main}' was not found inside the plugin directory");
                // No extracted file may sit outside the manifest's folder; a README beside a
                // nested plugin folder rejects the archive, so the folder moved below holds every
                // file.
                foreach (var extractedFile in Directory.GetFiles(temporaryDirectory, "*", SearchOption.AllDirectories))
                    if (!IsWithin(incomingDirectory, extractedFile))
                        throw new InvalidDataException("all archive files must be inside the plugin directory");
                // The install folder is named from the manifest name, not the zip name, so
                // renaming the zip still targets the same folder.
                var destinationDirectory = Path.Combine(root, SafeName(incoming.Name, "Plugin"));
                if (!Directory.Exists(destinationDirectory))
                {
                    // A fresh install moves the package root into place; the logged hash is of the
                    // zip file, read again here.
                    Directory.Move(incomingDirectory, destinationDirectory);
                    Console.WriteLine($"[plugins] Installed {incoming.Name} v{incoming.Version} from {Path.GetFileName(archivePath)} (SHA-256 {Sha256(archivePath)}).");
                    continue;
                }
                // A folder with that name already exists, so the install goes through version
                // comparison and backup instead.
                UpdateExistingPlugin(destinationDirectory, incomingDirectory, incoming, archivePath);
            }
            catch (Exception ex)
            {
                // Any failure, whether a check, extraction, IO or an error rethrown from
                // UpdateExistingPlugin, skips only this archive and the loop moves to the next
                // zip.
                Console.WriteLine("[plugins] Ignored archive " + Path.GetFileName(archivePath) + ": " + ex.Message);
            }
            finally
            {
                if (Directory.Exists(temporaryDirectory)) Directory.Delete(temporaryDirectory, recursive: true);
            }
        }
    }

    /// <summary>
    /// Compara la version del plugin.yml entrante con la del plugin instalado,
    /// e instala la version mas reciente guardando una copia de respaldo
    /// </summary>
    private void UpdateExistingPlugin(string destinationDirectory, string incomingDirectory,
        PluginManifest incoming, string archivePath)
    {
        // The existing folder must carry a readable plugin.yml; otherwise it is left untouched and
        // the archive is skipped.
        var manifestPath = Path.Combine(destinationDirectory, "plugin.yml");
        if (!File.Exists(manifestPath))
        {
            Console.WriteLine($"[plugins] Archive {Path.GetFileName(archivePath)} skipped: {incoming.Name} already has a folder without a valid manifest.");
            return;
        }
        PluginManifest existing;
        try { existing = PluginManifest.Read(manifestPath); }
        catch (Exception ex)
        {
            Console.WriteLine($"[plugins] Archive {Path.GetFileName(archivePath)} skipped: existing {incoming.Name} manifest is invalid ({ex.Message}).");
            return;
        }
        // System.Version needs two to four numeric parts, so "1.2.0" parses while "1.2-beta" on
        // either side stops the update.
        if (!Version.TryParse(incoming.Version, out var incomingVersion) ||
            !Version.TryParse(existing.Version, out var existingVersion))
        {
            Console.WriteLine($"[plugins] Archive {Path.GetFileName(archivePath)} skipped: {incoming.Name} has an invalid version for update comparison.");
            return;
        }
        // Only a strictly newer version installs; equal versions are skipped. Version counts an
        // absent part as lower, so 1.3.0 is newer than 1.3, and 1.3 is newer than 1.2.5.
        if (incomingVersion <= existingVersion)
        {
            Console.WriteLine($"[plugins] Archive {Path.GetFileName(archivePath)} skipped: {incoming.Name} v{existing.Version} is already installed.");
            return;
        }
        // Backups go to a .plugin-backups folder beside root rather than inside it, so Discover
        // never finds their manifests; each backup name joins the safe plugin name, the old
        // version and a UTC timestamp to the second.
        var updatesDirectory = Path.Combine(Directory.GetParent(root)!.FullName, ".plugin-backups");
        Directory.CreateDirectory(updatesDirectory);
        var backupDirectory = Path.Combine(updatesDirectory, SafeName(incoming.Name, "Plugin") + "-" +
            existing.Version + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
        // The package's relative file list is taken before the move, because the incoming folder
        // no longer exists at that path afterwards.
        var packageFiles = Directory.GetFiles(incomingDirectory, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(incomingDirectory, path)).ToArray();
        // The live folder is renamed to the backup first, which frees its path for the incoming
        // package; after a successful update the backup stays.
        Directory.Move(destinationDirectory, backupDirectory);
        try
        {
            Directory.Move(incomingDirectory, destinationDirectory);
            // Files the old folder had and the package lacks, such as files a plugin wrote into
            // its own folder, are carried into the new one.
            CopyPreservedFiles(backupDirectory, destinationDirectory, packageFiles);
            Console.WriteLine($"[plugins] Updated {incoming.Name} from v{existing.Version} to v{incoming.Version} using {Path.GetFileName(archivePath)} (SHA-256 {Sha256(archivePath)}). Backup: {backupDirectory}");
        }
        catch
        {
            // Rollback removes any partial new folder and renames the backup back, then rethrows
            // so InstallArchives logs the archive as ignored.
            if (Directory.Exists(destinationDirectory)) Directory.Delete(destinationDirectory, recursive: true);
            if (Directory.Exists(backupDirectory)) Directory.Move(backupDirectory, destinationDirectory);
            throw;
        }
    }

    /// <summary>
    /// Copia los archivos de la version anterior que no forman parte del paquete nuevo
    /// </summary>
    /// <param name="sourceDirectory">Directorio de origen</param>
    /// <param name="destinationDirectory">Directorio de destino</param>
    /// <param name="packageFiles">Lista de archivos de zip al ser descomprido</param>
    private static void CopyPreservedFiles(string sourceDirectory, string destinationDirectory,
        IReadOnlyCollection<string> packageFiles)
    {
        // Package paths compared without case. Example: "config/settings.txt" in the old folder
        // but not in the package is copied to the same relative path.
        var extracted = new HashSet<string>(packageFiles, StringComparer.OrdinalIgnoreCase);
        foreach (var oldFile in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDirectory, oldFile);
            if (extracted.Contains(relative)) continue;
            var destination = Path.GetFullPath(Path.Combine(destinationDirectory, relative));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Existing files are never overwritten; a clash throws and triggers the caller's
            // rollback.
            File.Copy(oldFile, destination, overwrite: false);
        }
    }

    /// <summary>
    /// Normaliza una ruta de una entrada del archivo comprimido,
    /// rechazando rutas que podrian corromper la integridad
    /// del servidor
    /// </summary>
    /// <param name="value">Nombre del archivo</param>
    /// <returns>La ruta relativa normalizada; vacia si la entrada no tiene ruta</returns>
    /// <exception cref="InvalidDataException"></exception>
    private static string NormalizeArchivePath(string value)
    {
        // Backslashes become slashes and outer slashes are trimmed, so "/Plugin/lib/" gives
        // "Plugin/lib" and a name of only slashes gives the empty string that callers skip.
        var normalized = value.Replace('\\', '/').Trim('/');
        if (normalized.Length == 0) return "";
        // Rejects rooted names such as drive-letter paths, empty segments from doubled slashes,
        // and "." or ".." segments; "Plugin//a.dll" and "../x.dll" both throw.
        if (Path.IsPathRooted(normalized) || normalized.Split('/').Any(part => part.Length == 0 || part == "." || part == ".."))
            throw new InvalidDataException("archive contains an unsafe path");
        // Rejoins the segments with the platform separator, so "Plugin/lib/a.dll" becomes a native
        // relative path.
        return Path.Combine(normalized.Split('/'));
    }

    /// <summary>
    /// Verifica que el path de destino no apunte fuera del directorio de trabajo
    /// actual
    /// </summary>
    /// <param name="root">Ruta actual del plugin</param>
    /// <param name="path">Ruta de destino</param>
    /// <returns>Si la ruta comienza con el path del root es segura</returns>
    private static bool IsWithin(string root, string path)
    {
        // The appended separator stops prefix matches across siblings: with root "/srv/plugins",
        // "/srv/plugins2/a.dll" is outside, while "/srv/plugins/a.dll" and the root itself are
        // inside. path is compared as given, so callers pass full paths; case is ignored on every
        // platform.
        var rootWithSeparator = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return path.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(path, rootWithSeparator.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Implementacion de la creacion de hash para integridad de paquetes de plugins
    /// </summary>
    /// <param name="path">Ruta del archivo del que se calcula el hash</param>
    /// <returns>Hash SHA-256 del archivo en hexadecimal</returns>
    private static string Sha256(string path)
    {
        // Reads the whole file and returns 64 uppercase hex characters, used only in install and
        // update log lines.
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Detecta el manifest de cada uno de los plugins y verifica que exista su
    /// correspondiente ensamblado principal definido en su plugin.yml.
    /// Si no lo encuentra, lo desecha. Las DLL sueltas sin manifest se
    /// tratan como plugins antiguos
    /// </summary>
    /// <returns>Los plugins candidatos encontrados</returns>
    private IEnumerable<PluginCandidate> Discover()
    {
        // Full paths of main assemblies owned by a manifest, so the bare DLL scan below does not
        // offer them a second time.
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Manifests are searched in every subfolder of root; a bad manifest or a missing main is
        // logged and skipped without ending the scan.
        foreach (var manifestPath in Directory.EnumerateFiles(root, "plugin.yml", SearchOption.AllDirectories))
        {
            PluginManifest manifest;
            try { manifest = PluginManifest.Read(manifestPath); }
            catch (Exception ex)
            {
                Console.WriteLine("[plugins] Invalid " + manifestPath + ": " + ex.Message);
                continue;
            }

            // main is relative to the manifest's own folder.
            var assembly = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(manifestPath)!, manifest.Main));
            if (!File.Exists(assembly))
            {
                Console.WriteLine($"[plugins] Could not find '{manifest.Main}' for {manifest.Name}.");
                continue;
            }
            claimed.Add(assembly);
            // Candidates come out lazily, one per valid manifest, in enumeration order.
            yield return new PluginCandidate(assembly, manifest);
        }

        // Top-level DLLs without a manifest become legacy candidates named after the file; DLLs in
        // subfolders are not scanned here.
        foreach (var dll in Directory.EnumerateFiles(root, "*.dll", SearchOption.TopDirectoryOnly))
            if (!claimed.Contains(Path.GetFullPath(dll)))
                yield return new PluginCandidate(dll, PluginManifest.Legacy(dll));
    }

    /// <summary>
    /// Carga el plugin y ejecuta la inicializacion del plugin. Ahi envia toda la informacion
    /// de los commands del plugin al servidor, y lo pone en estado activo
    /// </summary>
    /// <param name="candidate">Plugin que inicializa</param>
    private void Load(PluginCandidate candidate)
    {
        var assemblyPath = candidate.AssemblyPath;
        PluginLoadContext? loadContext = null;
        PluginContext? context = null;
        IGamePlugin? created = null;
        var commandsBeforeLoad = commands.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Each candidate gets a new collectible load context, so its private dependencies stay
            // apart from other plugins and can be unloaded with it.
            loadContext = new PluginLoadContext(assemblyPath);
            var assembly = loadContext.LoadFromAssemblyPath(Path.GetFullPath(assemblyPath));
            // GetTypes loads every type, so a missing dependency throws here and reaches the
            // catch. Candidates are concrete IGamePlugin implementations, narrowed to the manifest
            // entrypoint when one is set.
            var types = assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(IGamePlugin).IsAssignableFrom(t) &&
                    (string.IsNullOrWhiteSpace(candidate.Manifest.EntryPoint) || t.FullName == candidate.Manifest.EntryPoint))
                .ToArray();
            // An assembly with no matching type, such as a helper DLL at top level, is unloaded
            // without any log line.
            if (types.Length == 0)
            {
                loadContext.Unload();
                return;
            }
            // Two or more matches stop the load, so the loop below runs at most once.
            if (types.Length > 1) throw new InvalidOperationException("A plugin assembly must contain exactly one IGamePlugin implementation.");
            foreach (var type in types)
            {
                // Needs a public parameterless constructor; the instance comes before the API
                // check because WithDefaults takes name and version from it.
                var plugin = (IGamePlugin)Activator.CreateInstance(type)!;
                var manifest = candidate.Manifest.WithDefaults(plugin, type);
                // Checked before any context exists, so an incompatible plugin runs no lifecycle
                // method. With the server at 2.4, requests 2.0 to 2.4 pass and 2.5, 3.0 or any 1.x
                // fail, including the 1.0 default for manifests without api-version and for bare
                // DLLs.
                if (!ApiCompatible(manifest.ApiVersion))
                    throw new InvalidOperationException($"Plugin requires API {manifest.ApiVersion}; server provides {ApiVersion}.");
                var safeName = SafeName(manifest.Name, type.Name);
                // Plugin names must be unique among enabled plugins, compared without case.
                if (loaded.Any(p => p.Manifest.Name.Equals(manifest.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("A plugin named '" + manifest.Name + "' is already enabled.");
                var pluginDataDirectory = Path.Combine(dataRoot, safeName);
                Directory.CreateDirectory(pluginDataDirectory);
                // The context, its log prefix and its command registrations use the safe name
                // rather than the manifest name.
                context = new PluginContext(this, safeName, pluginDataDirectory);
                // Attach, OnLoad, then OnEnable: bootstrap plugins get their context before either
                // lifecycle method.
                if (plugin is IPluginBootstrap bootstrap) bootstrap.Attach(context);
                if (plugin is GamePlugin compatible) compatible.OnLoad();
                // created is set only around OnEnable, so the catch calls OnDisable only when
                // OnEnable itself threw.
                created = plugin;
                plugin.OnEnable(context);
                created = null;
                // Added to loaded only after OnEnable returns, so events never reach a
                // half-enabled plugin.
                loaded.Add(new LoadedPlugin(loadContext, plugin, context, manifest));
                Console.WriteLine($"[plugins] Enabled {manifest.Name} v{manifest.Version} ({Path.GetFileName(assemblyPath)})");
            }
        }
        catch (Exception ex)
        {
            // Cleanup removes commands added during this attempt, runs OnDisable if OnEnable threw
            // while ignoring its errors, then disposes the context and unloads the load context.
            foreach (var command in commands.Keys.Where(k => !commandsBeforeLoad.Contains(k)).ToArray())
                commands.Remove(command);
            Console.WriteLine("[plugins] Could not load " + Path.GetFileName(assemblyPath) + ": " + Unwrap(ex).Message);
            try { created?.OnDisable(); } catch { }
            context?.Dispose();
            loadContext?.Unload();
        }
    }

    /// <summary>
    /// Verificacion en el API p´ara comprobar la versión del plugin para uso del servidor
    /// </summary>
    /// <param name="requested">Versión de la API requerida por el plugin</param>
    /// <returns>Verdadero si la version es valida, de la misma version mayor
    /// y no superior a la del servidor</returns>
    private static bool ApiCompatible(string requested) =>
        Version.TryParse(requested, out var wanted) && Version.TryParse(ApiVersion, out var current) &&
        wanted.Major == current.Major && wanted <= current;

    /// <summary>
    /// Recibe una instruccion en el entorno del CLI para ejecutar un comando en concreto
    /// </summary>
    /// <param name="name">Nombre del comando a verificar</param>
    /// <param name="player">Jugador que envio la instruccion</param>
    /// <param name="raw">Texto original del comando</param>
    /// <param name="arguments">Argumentos adicionales del comando</param>
    /// <param name="reply">Respuesta del plugin tras la ejecucion del comando</param>
    /// <returns>Si el comando no está activo, devuelve falso. Caso contrario
    /// la comunicacion con el plugin es exitosa</returns>
    public bool TryExecuteCommand(string name, PluginPlayer player, string raw, string[] arguments,
        Action<string> reply)
    {
        // Lookup matches any registered name or alias without case; false means no plugin owns the
        // name, leaving it to the caller.
        if (!commands.TryGetValue(name, out var registration)) return false;
        // A command that declares a permission runs only for players that hold it.
        var permission = registration.Command.Permission ?? "";
        if (permission.Length > 0 && !hasPermission(player.Id, permission))
        {
            reply("You don't have permission to use /" + name + ".");
            return true;
        }
        // A command's exception is logged in full to the console while the player gets only a
        // generic reply; the call still returns true as handled.
        try { registration.Command.Execute(new CommandContext(player, arguments, raw, reply)); }
        catch (Exception ex)
        {
            Console.WriteLine($"[plugins:{registration.PluginName}] Command /{name} failed: {Unwrap(ex)}");
            reply("That plugin command failed. Check the server log.");
        }
        return true;
    }

    /// <summary>
    /// Entrega un listado de los comandos disponibles para la lista de ayuda del CPU.
    /// Solo muestra los comandos que está autorizado a usar dependiendo de sus
    /// permisos en el servidor
    /// </summary>
    /// <param name="playerName">Jugador que invocó la solicitud</param>
    /// <returns>Lista de los comandos que puede usar en el mapa</returns>
    public IReadOnlyCollection<CommandInfo> GetHelpCommands(string playerName)
    {
        // Aliases share one registration, so entries are deduplicated by the command's own Name.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<CommandInfo>();
        foreach (var registration in commands.Values)
        {
            var name = registration.Command.Name;
            if (!seen.Add(name)) continue;
            var permission = registration.Command.Permission ?? "";
            // A command without a permission is listed for everyone and reported with "help" as
            // its permission; one with a permission is listed only if hasPermission approves it
            // for this name.
            if (permission.Length == 0 || hasPermission(playerName, permission))
                result.Add(new CommandInfo(name, permission.Length > 0 ? permission : "help",
                    registration.Command.Usage, registration.Command.Description));
        }
        return result;
    }

    /// <summary>
    /// Notifica a los plugins la entrada del jugador y le ofrece los mods de cliente
    /// </summary>
    /// <param name="player">Datos del jugador nuevo</param>
    public void PlayerJoined(PluginPlayer player)
    {
        // Plugins see the join before the offers are sent.
        ForEach(p => p.Context.RaisePlayerJoined(player), "player join");
        SendClientModOffers(player.Id);
    }

    /// <summary>
    /// Offers from all plugins are merged in load order, one per id and runtime identifier pair
    /// without case with the first plugin's offer winning, and capped at 32. Example: two plugins
    /// offering "minimap" for "linux-x64" yield a single offer.
    /// </summary>
    private void SendClientModOffers(string id)
    {
        sendModOffers?.Invoke(id, loaded.SelectMany(p => p.Context.ClientMods)
            .GroupBy(o => o.Id + "/" + o.RuntimeIdentifier, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).Take(32).ToArray());
    }

    /// <summary>
    /// Notifica a los plugins en ejecución la salida del jugador
    /// </summary>
    /// <param name="player">Jugador que abandonó el mapa</param>
    public void PlayerLeft(PluginPlayer player)
    {
        ForEach(p => p.Context.RaisePlayerLeft(player), "player leave");
    }

    /// <summary>
    /// Entrega un mensaje de chat a los plugins, que pueden modificarlo o cancelarlo
    /// </summary>
    /// <returns>Falso si algun plugin cancelo el mensaje</returns>
    public bool PlayerChat(PluginPlayer player, ref string message)
    {
        // One args object passes through every plugin in load order, so each sees earlier edits
        // and cancellation; a message set to null comes back as an empty string.
        var args = new ChatEventArgs(player, message);
        ForEach(p => p.Context.RaisePlayerChat(args), "chat");
        message = args.Message ?? "";
        return !args.Cancel;
    }

    /// <summary>
    /// Notifica a los plugins la edicion de un bloque
    /// </summary>
    public BlockEditEventArgs PlayerBlockEdit(PluginPlayer player, BlockPosition position, ushort previous, ushort next)
    {
        // The args object is returned so the caller can read whatever plugins set on it; the event
        // methods below follow the same pattern.
        var args = new BlockEditEventArgs(player, position, previous, next);
        ForEach(p => p.Context.Raise(args), "block edit");
        return args;
    }

    /// <summary>
    /// Notifica a los plugins la edicion de un cartel
    /// </summary>
    public SignEditEventArgs PlayerSignEdit(PluginPlayer player, BlockPosition position, string[] lines)
    {
        var args = new SignEditEventArgs(player, position, lines);
        ForEach(p => p.Context.Raise(args), "sign edit");
        return args;
    }

    /// <summary>
    /// Notifica a los plugins el daño recibido por un jugador
    /// </summary>
    public PlayerDamageEventArgs PlayerDamage(PluginPlayer player, int damage, string cause)
    {
        var args = new PlayerDamageEventArgs(player, damage, cause);
        ForEach(p => p.Context.Raise(args), "player damage");
        return args;
    }

    /// <summary>
    /// Notifica a los plugins el ataque de un jugador a otro
    /// </summary>
    public PlayerAttackEventArgs PlayerAttack(PluginPlayer attacker, PluginPlayer target, int heldItemId)
    {
        var args = new PlayerAttackEventArgs(attacker, target, heldItemId);
        ForEach(p => p.Context.Raise(args), "player attack");
        return args;
    }

    /// <summary>
    /// Notifica a los plugins la muerte de un jugador
    /// </summary>
    public PlayerDeathEventArgs PlayerDeath(PluginPlayer player, string cause)
    {
        var args = new PlayerDeathEventArgs(player, cause);
        ForEach(p => p.Context.Raise(args), "player death");
        return args;
    }

    /// <summary>
    /// Notifica a los plugins la interaccion de un jugador con un NPC
    /// </summary>
    public NpcInteractEventArgs NpcInteract(PluginPlayer player, int npcId, string npcName, int heldItemId)
    {
        var args = new NpcInteractEventArgs(player, npcId, npcName, heldItemId);
        ForEach(p => p.Context.Raise(args), "npc interact");
        return args;
    }

    /// <summary>
    /// Avanza el tiempo de los plugins y de sus tareas programadas
    /// </summary>
    public void Tick(float elapsedSeconds)
    {
        // Each context raises its tick event and listeners, then advances its own tasks by the
        // elapsed seconds.
        ForEach(p => p.Context.RaiseTick(elapsedSeconds), "tick");
    }

    /// <summary>
    /// Permite a los plugins ajustar el estado publicado del servidor
    /// </summary>
    public ServerStatusEventArgs BuildServerStatus(int online, int maximum)
    {
        // Plugins may change the args before the caller reads it back to publish.
        var args = new ServerStatusEventArgs(online, maximum);
        ForEach(p => p.Context.Raise(args), "server status");
        return args;
    }

    /// <summary>
    /// Iterates a snapshot, so changes to loaded during a callback do not break the loop; an
    /// exception is logged under the plugin's Name and the next plugin still runs.
    /// </summary>
    private void ForEach(Action<LoadedPlugin> action, string callback)
    {
        foreach (var plugin in loaded.ToArray())
        {
            try { action(plugin); }
            catch (Exception ex) { Console.WriteLine($"[plugins:{plugin.Instance.Name}] {callback} callback failed: {Unwrap(ex)}"); }
        }
    }

    /// <summary>
    /// Enlazador de comandos
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception>
    private void Register(string pluginName, PluginCommand command)
    {
        // Example: Name "/Home" with aliases "h" and " HOME " gives ["home", "h"]; blank names are
        // dropped and the first entry is the primary name used in the log.
        var names = new[] { command.Name }.Concat(command.Aliases)
            .Select(x => x.Trim().TrimStart('/').ToLowerInvariant()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (var name in names)
        {
            // Every name is checked before any is added, so a conflict leaves no partial
            // registration; names matched by Commands.Find and the names server and report are
            // refused. The exception goes back to the plugin's RegisterCommand call.
            if (Commands.Find(name) != null || name == "server" || name == "report")
                throw new InvalidOperationException("Command /" + name + " is reserved by the server.");
            if (commands.ContainsKey(name)) throw new InvalidOperationException("Command /" + name + " is already registered.");
        }
        var registration = new RegisteredCommand(pluginName, command);
        // All names point to the same registration object.
        foreach (var name in names) commands.Add(name, registration);
        Console.WriteLine("[plugins:" + pluginName + "] Registered /" + command.Name +
            (names.Length > 1 ? " (aliases: " + string.Join(", ", names.Skip(1).Select(x => "/" + x)) + ")" : ""));
    }

    /// <summary>
    /// Detiene todos los plugins cargados en memoria
    /// </summary>
    public void Dispose() => DisableAll();
    private void DisableAll()
    {
        // Reverse order disables dependents before the plugins they depend on, since
        // LoadCandidates enabled dependencies first; a failing OnDisable is logged and the context
        // is still disposed.
        for (var i = loaded.Count - 1; i >= 0; i--)
        {
            var item = loaded[i];
            try { item.Instance.OnDisable(); }
            catch (Exception ex) { Console.WriteLine($"[plugins:{item.Instance.Name}] Disable failed: {Unwrap(ex)}"); }
            item.Context.Dispose();
        }
        // Commands are dropped only after every plugin has run OnDisable.
        commands.Clear();
        // Load contexts are unloaded after all plugins are disabled; built-ins have none and are
        // filtered out. The runtime reclaims an unloaded context's assemblies once nothing
        // references them.
        foreach (var context in loaded.Select(p => p.LoadContext).Where(c => c != null).Distinct())
            context.Unload();
        // Cleared last, leaving the list empty for the next load.
        loaded.Clear();
    }

    /// <summary>
    /// Genera un nombre de plugin seguro removiendo todos los caracteres
    /// no validos para nombres de archivo
    /// </summary>
    /// <param name="name">Nombre del plugin</param>
    /// <param name="fallback">Un nombre por defecto si no encuentra el nombre original</param>
    private static string SafeName(string name, string fallback)
    {
        // Example: "My/Plugin" becomes "MyPlugin" since '/' is invalid in file names everywhere; a
        // result that is empty, "." or ".." yields the fallback, so the name is always one folder
        // directly under its parent.
        var raw = string.IsNullOrWhiteSpace(name) ? fallback : name;
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string(raw.Where(c => !invalid.Contains(c)).ToArray()).Trim();
        return clean.Length == 0 || clean is "." or ".." ? fallback : clean;
    }

    /// <summary>
    /// Deshace excepciones dentro de un plugin para extraer su estado real en Exception.InnerException;
    /// Si no está presente devuelve la excepcion de manera directa
    /// </summary>
    /// <param name="ex">Excepcion original del plugin</param>
    /// <returns>La excepcion verdadera proveniente del plugin</returns>
    private static Exception Unwrap(Exception ex) => ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
    /// <summary>
    /// LoadContext is null for built-in plugins; Manifest is the one after WithDefaults, whose Name
    /// drives dependency checks and duplicate detection.
    /// </summary>
    private sealed record LoadedPlugin(PluginLoadContext LoadContext, IGamePlugin Instance, PluginContext Context, PluginManifest Manifest);
    /// <summary>
    /// A main assembly path with its manifest, read from plugin.yml or made by Legacy.
    /// </summary>
    private sealed record PluginCandidate(string AssemblyPath, PluginManifest Manifest);
    /// <summary>
    /// Records which plugin owns a command, for the failure log in TryExecuteCommand.
    /// </summary>
    private sealed record RegisteredCommand(string PluginName, PluginCommand Command);
    /// <summary>
    /// One per enabled plugin, holding its listeners, tasks and client mod offers and forwarding
    /// host calls to the manager's delegates. Dispose drops listeners and cancels tasks but leaves
    /// command removal to the manager.
    /// </summary>
    private sealed class PluginContext : IPluginContext, IPluginClientMods, IDisposable
    {
        private readonly PluginManager owner;
        private readonly string pluginName;
        private readonly List<ListenerRegistration> listeners = new();
        private readonly List<ScheduledTask> tasks = new();
        /// <summary>
        /// Read by SendClientModOffers on every join and reload.
        /// </summary>
        public List<ClientModOffer> ClientMods { get; } = new();
        public PluginContext(PluginManager owner, string pluginName, string dataDirectory)
        { this.owner = owner; this.pluginName = pluginName; DataDirectory = dataDirectory; }
        public int GamePort => owner.gamePort;
        /// <summary>
        /// The offer is stamped with this plugin's name and passed to ClientModCodec.Validate
        /// before the limit of 32 per plugin is checked; disposing the returned handle removes it
        /// once. Changes reach players at their next join or at a reload.
        /// </summary>
        public IDisposable RegisterClientMod(PluginClientMod mod)
        {
            var offer = new ClientModOffer(pluginName, mod.Id, mod.Name, mod.Version, mod.DownloadUrl, mod.Sha256, mod.RuntimeIdentifier);
            ClientModCodec.Validate(offer);
            if (ClientMods.Count >= 32) throw new InvalidOperationException("Too many client mods.");
            ClientMods.Add(offer);
            return new ModRegistration(() => ClientMods.Remove(offer));
        }
        public bool SendModMessage(string id, string channel, byte[] payload)
        {
            // The channel must pass ClientModCodec.ValidId and the payload must be non-null and at
            // most 262144 bytes (256 KiB); false also comes back when no sender was given or it
            // reports failure.
            if (!ClientModCodec.ValidId(channel) || payload == null || payload.Length > 262144) return false;
            return owner.sendModMessage?.Invoke(id, channel, payload) == true;
        }
        public string ApiVersion => PluginManager.ApiVersion;
        public string DataDirectory { get; }
        public string ServerRole => owner.serverRole;
        public string Minigame => owner.minigame;
        public IReadOnlyCollection<PluginPlayer> OnlinePlayers => owner.players();
        public event EventHandler<PlayerEventArgs>? PlayerJoined;
        public event EventHandler<PlayerEventArgs>? PlayerLeft;
        public event EventHandler<ChatEventArgs>? PlayerChat;
        /// <summary>
        /// Goes through Register, so reserved or duplicate names throw back into the plugin.
        /// </summary>
        public void RegisterCommand(PluginCommand command)
        {
            owner.Register(pluginName, command);
        }
        public IDisposable RegisterListener<TEvent>(Action<TEvent> listener, EventPriority priority = EventPriority.Normal, bool ignoreCancelled = false)
            where TEvent : PluginEvent
        {
            // The removal action must refer to its own registration, so the variable is declared
            // first and captured by the closure.
            if (listener == null) throw new ArgumentNullException(nameof(listener));
            ListenerRegistration? registration = null;
            registration = new ListenerRegistration(typeof(TEvent), e => listener((TEvent)e), priority, ignoreCancelled,
                () => listeners.Remove(registration!));
            listeners.Add(registration);
            // Re-sorted after each add so Dispatch runs listeners in ascending EventPriority
            // value; List.Sort is not stable, so listeners of equal priority may not keep
            // registration order.
            listeners.Sort((a, b) => a.Priority.CompareTo(b.Priority));
            return registration;
        }
        /// <summary>
        /// Zero delay runs the action on the next tick, not right away.
        /// </summary>
        public IPluginTask RunTask(Action action) => Schedule(TimeSpan.Zero, null, action);
        public IPluginTask RunTaskLater(TimeSpan delay, Action action) => Schedule(delay, null, action);
        public IPluginTask RunTaskTimer(TimeSpan delay, TimeSpan period, Action action)
        {
            // A timer needs a positive period; with zero its remaining time would never grow and
            // it would fire on every tick.
            if (period <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(period));
            return Schedule(delay, period, action);
        }
        private IPluginTask Schedule(TimeSpan delay, TimeSpan? period, Action action)
        {
            if (delay < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(delay));
            if (action == null) throw new ArgumentNullException(nameof(action));
            // Times are kept as seconds in double and counted down by the elapsed time passed to
            // RaiseTick.
            var task = new ScheduledTask(delay.TotalSeconds, period?.TotalSeconds, action);
            tasks.Add(task);
            return task;
        }
        /// <summary>
        /// The forwarders below add no checks; each result comes straight from the server's
        /// delegate.
        /// </summary>
        public void Broadcast(string message) => owner.broadcast(message);
        public bool SendMessage(string playerId, string message) => owner.sendMessage(playerId, message);
        public bool HasPermission(string playerId, string permission) => owner.hasPermission(playerId, permission);
        public BlockRegion? GetSelection(string playerId) => owner.getSelection(playerId);
        public PluginChunkPosition? GetHomeChunk(string playerId) => owner.getHomeChunk(playerId);
        public IReadOnlyCollection<PluginChunkPosition> GetClaimedChunks(string playerId) =>
            owner.getClaimedChunks(playerId);
        public bool SetHomeChunk(string playerId, PluginChunkPosition chunk) =>
            owner.setHomeChunk(playerId, chunk);
        public bool IsChunkClaimed(PluginChunkPosition chunk) => owner.isChunkClaimed(chunk);
        public bool ClaimChunk(string playerId, PluginChunkPosition chunk) =>
            owner.claimChunk(playerId, chunk);
        public bool ReleaseChunk(string playerId, PluginChunkPosition chunk) =>
            owner.releaseChunk(playerId, chunk);
        public bool EnsureChunk(PluginChunkPosition chunk) => owner.ensureChunk(chunk);
        public void SaveWorld() => owner.saveWorld();
        public PluginPlayer? GetPlayer(string playerId) => owner.getPlayer(playerId);
        public bool TeleportPlayer(string playerId, PluginLocation location) => owner.teleportPlayer(playerId, location);
        public bool SetGameMode(string playerId, PluginGameMode gameMode) => owner.setGameMode(playerId, gameMode);
        public bool SetDisguise(string playerId, ushort blockId) => owner.setDisguise(playerId, blockId);
        public int GetHealth(string playerId) => owner.getHealth(playerId);
        public bool SetHealth(string playerId, int health) => owner.setHealth(playerId, health);
        public int GetItemCount(string playerId, int itemId) => owner.getItemCount(playerId, itemId);
        public bool SetItemCount(string playerId, int itemId, int count) =>
            owner.setItemCount(playerId, itemId, count);
        public bool ClearInventory(string playerId) => owner.clearInventory(playerId);
        public bool ClearArmor(string playerId) => owner.clearArmor(playerId);
        public int GetContainerItemCount(BlockPosition position, int itemId) =>
            owner.getContainerItemCount(position, itemId);
        public bool SetContainerItemCount(BlockPosition position, int itemId, int count) =>
            owner.setContainerItemCount(position, itemId, count);
        public bool ClearContainer(BlockPosition position) => owner.clearContainer(position);
        public ushort GetBlock(int x, int y, int z) => owner.getBlock(x, y, z);
        public bool SetBlock(int x, int y, int z, ushort blockId) => owner.setBlock(x, y, z, blockId);
        public bool TryParseBlock(string name, out ushort blockId) => owner.tryParseBlock(name, out blockId);
        public RegionSnapshot CaptureRegion(BlockRegion region) => owner.captureRegion(region);
        public void RestoreRegion(RegionSnapshot snapshot) => owner.restoreRegion(snapshot);
        public bool SetTimeOfDay(string value) => owner.setTimeOfDay(value);
        public IReadOnlyList<string> CreatureNames => owner.creatureNames();
        public bool SpawnCreature(string playerId, string creatureName, out string message) =>
            owner.spawnCreature(playerId, creatureName, out message);
        public bool TryPlayCreatureSound(string playerId, string creatureName, string cue, out string message) =>
            owner.playCreatureSound(playerId, creatureName, cue, out message);
        /// <summary>
        /// NPC calls go to the one IPluginNpcHost given to the manager, shared by all plugins.
        /// </summary>
        public IReadOnlyCollection<PluginNpc> Npcs => owner.npcs.Npcs();
        public PluginNpc? GetNpc(int npcId) => owner.npcs.GetNpc(npcId);
        public int SpawnNpc(string name, PluginNpcType type, PluginLocation location) =>
            owner.npcs.SpawnNpc(name, type, location);
        public bool RemoveNpc(int npcId) => owner.npcs.RemoveNpc(npcId);
        public bool MoveNpc(int npcId, PluginLocation location) => owner.npcs.MoveNpc(npcId, location);
        public bool SetNpcLook(int npcId, float yaw) => owner.npcs.SetNpcLook(npcId, yaw);
        public bool SetNpcName(int npcId, string name) => owner.npcs.SetNpcName(npcId, name);
        public bool SetNpcHeldItem(int npcId, int itemId) => owner.npcs.SetNpcHeldItem(npcId, itemId);
        public bool SetNpcFace(int npcId, byte face) => owner.npcs.SetNpcFace(npcId, face);
        /// <summary>
        /// Log lines carry the plugin's safe name as prefix.
        /// </summary>
        public void Log(string message) => Console.WriteLine($"[plugins:{pluginName}] {message}");
        public void RaisePlayerJoined(PluginPlayer p)
        {
            // The .NET event and the typed listeners receive the same args object, the event
            // first.
            var e = new PlayerJoinEventArgs(p);
            PlayerJoined?.Invoke(this, e);
            Dispatch(e);
        }
        public void RaisePlayerLeft(PluginPlayer p)
        {
            var e = new PlayerQuitEventArgs(p);
            PlayerLeft?.Invoke(this, e);
            Dispatch(e);
        }
        /// <summary>
        /// Reuses the manager's args, so edits made here flow back to PlayerChat.
        /// </summary>
        public void RaisePlayerChat(ChatEventArgs e)
        {
            PlayerChat?.Invoke(this, e);
            Dispatch(e);
        }
        public void Raise(PluginEvent e)
        {
            Dispatch(e);
        }
        /// <summary>
        /// Per tick: ServerTick event, listeners, then tasks. An exception from the first two
        /// leaves this method before the tasks, which then wait for the next tick; a task's own
        /// exception is logged and the other tasks still run.
        /// </summary>
        public void RaiseTick(float dt)
        {
            var e = new TickEventArgs(dt);
            ServerTick?.Invoke(this, e);
            Dispatch(e);
            // Snapshot: tasks scheduled during a callback start counting on the next tick, and
            // one-shot tasks are removed right after firing because Advance marks them cancelled.
            foreach (var task in tasks.ToArray())
            {
                if (task.Advance(dt, out var callback))
                {
                    try { callback(); }
                    catch (Exception ex) { Log("Scheduled task failed: " + Unwrap(ex)); }
                }
                if (task.IsCancelled) tasks.Remove(task);
            }
        }
        private void Dispatch(PluginEvent e)
        {
            // Snapshot lets listeners register or unregister during dispatch; such changes apply
            // from the next event.
            foreach (var listener in listeners.ToArray())
            {
                // IsInstanceOfType lets a listener for a base event type receive derived events as
                // well.
                if (!listener.EventType.IsInstanceOfType(e)) continue;
                // With ignoreCancelled set, a listener is skipped once an earlier listener in
                // priority order has cancelled the event.
                if (listener.IgnoreCancelled && e is CancellablePluginEvent cancellable && cancellable.Cancelled) continue;
                // Listener exceptions are not caught here; they end dispatch of this event for
                // this plugin and are logged by the manager's ForEach.
                listener.Callback(e);
            }
        }
        public event EventHandler<TickEventArgs>? ServerTick;
        public void Dispose()
        {
            // Cancelling before clearing marks any handles the plugin still holds as cancelled.
            foreach (var task in tasks) task.Cancel();
            tasks.Clear();
            listeners.Clear();
        }
    }
    /// <summary>
    /// Handle returned to plugins; Dispose removes the listener from its context's list.
    /// </summary>
    private sealed class ListenerRegistration : IDisposable
    {
        private Action? dispose;
        public ListenerRegistration(Type eventType, Action<PluginEvent> callback, EventPriority priority, bool ignoreCancelled, Action dispose)
        {
            EventType = eventType; Callback = callback; Priority = priority; IgnoreCancelled = ignoreCancelled; this.dispose = dispose;
        }
        public Type EventType { get; }
        public Action<PluginEvent> Callback { get; }
        public EventPriority Priority { get; }
        public bool IgnoreCancelled { get; }
        public void SetDispose(Action value) => dispose = value;
        /// <summary>
        /// Interlocked.Exchange clears the action before running it, so repeated or concurrent
        /// Dispose calls remove the listener only once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref dispose, null)?.Invoke();
    }
    /// <summary>
    /// Countdown with no clock of its own; only RaiseTick advances it.
    /// </summary>
    private sealed class ScheduledTask : IPluginTask
    {
        private double remaining;
        private readonly double? period;
        private readonly Action action;
        public ScheduledTask(double delay, double? period, Action action)
        { remaining = delay; this.period = period; this.action = action; }
        public bool IsCancelled { get; private set; }
        public void Cancel() => IsCancelled = true;
        public void Dispose() => Cancel();
        /// <summary>
        /// Example: delay 1.0, period 0.5 and ticks of 0.4 leave 0.6, 0.2, then -0.2, which fires
        /// and becomes 0.3. At most one firing per call: after a long tick remaining can stay at or
        /// below zero, and the missed runs fire on the following ticks, one each.
        /// </summary>
        public bool Advance(double elapsed, out Action callback)
        {
            callback = null!;
            if (IsCancelled) return false;
            remaining -= elapsed;
            if (remaining > 0) return false;
            callback = action;
            // Adding the period to the remainder rather than resetting keeps later firings on
            // schedule despite uneven ticks; one-shot tasks mark themselves cancelled so RaiseTick
            // removes them.
            if (period.HasValue) remaining += period.Value;
            else IsCancelled = true;
            return true;
        }
    }
    /// <summary>
    /// Removes a client mod offer at most once, with the same Interlocked pattern as
    /// ListenerRegistration.
    /// </summary>
    private sealed class ModRegistration : IDisposable
    {
        private Action? action;
        public ModRegistration(Action dispose) => action = dispose;
        public void Dispose() => Interlocked.Exchange(ref action, null)?.Invoke();
    }
    /// <summary>
    /// Collectible context per plugin assembly; its resolver reads the plugin's dependency metadata
    /// to find private managed and native libraries.
    /// </summary>
    private sealed class PluginLoadContext : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver resolver;
        public PluginLoadContext(string pluginPath) : base("Plugin:" + Path.GetFileNameWithoutExtension(pluginPath), isCollectible: true)
            => resolver = new AssemblyDependencyResolver(pluginPath);
        /// <summary>
        /// Returning null hands the request to the default context. The API assembly and the one
        /// containing Net must come from there, or IGamePlugin inside the plugin would be a
        /// different type and the IsAssignableFrom check in Load would find nothing.
        /// </summary>
        protected override Assembly? Load(AssemblyName assemblyName)
        {
            // Alritix types and server-owned transport must resolve to the server copies.
            if (assemblyName.Name == typeof(IGamePlugin).Assembly.GetName().Name ||
                assemblyName.Name == typeof(Net).Assembly.GetName().Name) return null;
            // Other names resolve from the plugin's own files; unresolved ones also fall back to
            // the default context.
            var path = resolver.ResolveAssemblyToPath(assemblyName);
            return path != null ? LoadFromAssemblyPath(path) : null;
        }
        protected override nint LoadUnmanagedDll(string unmanagedDllName)
        {
            var path = resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
            // nint.Zero defers to the runtime's normal native library search.
            return path != null ? LoadUnmanagedDllFromPath(path) : nint.Zero;
        }
    }
    /// <summary>
    /// Parsed plugin.yml; Depend entries gate loading in LoadCandidates.
    /// </summary>
    private sealed record PluginManifest(string Name, string Version, string Main, string EntryPoint, string ApiVersion,
        IReadOnlyList<string> Depend, IReadOnlyList<string> SoftDepend)
    {
        /// <summary>
        /// Name from the file name, version 0.0.0, main the file itself, no entrypoint and API 1.0.
        /// </summary>
        public static PluginManifest Legacy(string assemblyPath) => new(
            Path.GetFileNameWithoutExtension(assemblyPath), "0.0.0", Path.GetFileName(assemblyPath), "", "1.0",
            Array.Empty<string>(), Array.Empty<string>());
        /// <summary>
        /// A blank name or version is taken from the plugin instance and a blank entrypoint becomes
        /// the type's full name; API version and dependencies are kept.
        /// </summary>
        public PluginManifest WithDefaults(IGamePlugin plugin, Type type) => this with
        {
            Name = string.IsNullOrWhiteSpace(Name) ? plugin.Name : Name,
            Version = string.IsNullOrWhiteSpace(Version) ? plugin.Version : Version,
            EntryPoint = !string.IsNullOrWhiteSpace(EntryPoint) ? EntryPoint : type.FullName ?? type.Name
        };
        public static PluginManifest Read(string path)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Reads line by line as key: value pairs: blank lines and lines starting with # are
            // skipped, the key ends at the first colon, keys ignore case and a repeated key keeps
            // its last value. Example: main: "My.Plugin.dll" gives main = My.Plugin.dll.
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var separator = line.IndexOf(':');
                // Lines without a colon, or starting with one, are ignored.
                if (separator > 0) values[line[..separator].Trim()] = Unquote(line[(separator + 1)..].Trim());
            }
            return new PluginManifest(
                Required("name"), Required("version"), Required("main"), Optional("entrypoint"),
                Optional("api-version", "1.0"), List(Optional("depend")), List(Optional("softdepend")));
            // name, version and main must be present and non-empty, or reading fails with
            // InvalidDataException naming the key.
            string Required(string key)
            {
                if (!values.TryGetValue(key, out var value) || value.Length == 0)
                    throw new InvalidDataException($"'{key}' is required.");
                return value;
            }
            // A missing optional key gives its fallback: empty, or 1.0 for api-version.
            string Optional(string key, string fallback = "") { return values.TryGetValue(key, out var value) ? value : fallback; }
        }
        private static IReadOnlyList<string> List(string value)
        {
            // Example: "[Core, 'Economy', ]" gives Core and Economy; brackets are optional and
            // empty items are dropped.
            value = value.Trim().TrimStart('[').TrimEnd(']');
            return value.Length == 0 ? Array.Empty<string>() :
                value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(Unquote).Where(x => x.Length > 0).ToArray();
        }
        /// <summary>
        /// Trims whitespace, then any run of single or double quotes at both ends.
        /// </summary>
        private static string Unquote(string value) => value.Trim().Trim('"', '\'');
    }
}
