/*
 * Runs the real server process with a Plugins folder and drives it through a joined JoinClient.
 * One test installs the example plugin from a zip, uses its commands and chat hook, then reloads
 * it from a newer zip. The other moves the CarityCompanion plugin from fallback dialogue, to an
 * HTTP model service run as a second ServerProcess, to a model file on disk. Each WaitFor consumes
 * console lines, so patterns must be awaited in the order the server prints them.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using Alritix;
using Xunit;

/// <summary>Plugins as the started server loads them, acting on a joined client.</summary>
public class PluginServerTests
{
    /// <summary>Zips the example plugin (built beside the tests) as Example/ with the given plugin.yml version.</summary>
    static void WriteExampleZip(string path, string version)
    {
        // ZipFile.Open in Create mode fails on an existing file, so the old zip is deleted first.
        // File.Delete does nothing when the file is absent.
        File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        zip.CreateEntryFromFile(Path.Combine(AppContext.BaseDirectory, "ExamplePlugin.dll"), "Example/ExamplePlugin.dll");
        using var manifest = new StreamWriter(zip.CreateEntry("Example/plugin.yml").Open());
        // The built plugin.yml must contain exactly "version: 1.0" for this swap to change
        // anything.
        manifest.Write(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "plugin.yml")).Replace("version: 1.0", "version: " + version));
    }

    [Fact]
    public void TheExamplePluginInstalledFromAZipActsOnAJoinedPlayerAndReloadsFromANewerZip()
    {
        string directory = Directory.CreateTempSubdirectory("alritix-plugins-").FullName;
        string plugins = Directory.CreateDirectory(Path.Combine(directory, "Plugins")).FullName;
        WriteExampleZip(Path.Combine(plugins, "Example.zip"), "1.0");
        Directory.CreateDirectory(Path.Combine(plugins, "Future"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ExamplePlugin.dll"), Path.Combine(plugins, "Future", "ExamplePlugin.dll"));
        // A second plugin that demands API 3.0; the server must log that it could not load it and
        // still start.
        File.WriteAllText(Path.Combine(plugins, "Future", "plugin.yml"), "name: Future\nversion: 1.0\nmain: ExamplePlugin.dll\napi-version: 3.0\n");

        using var accounts = JoinClient.StartAccountService();
        using var server = ServerProcess.StartServer(directory, JoinClient.ServerEnvironment(accounts));
        string certificate = server.WaitFor("Server certificate SHA-256: ").Split(": ")[1].Trim();
        server.WaitFor(@"\[plugins\] Installed Example v1\.0 from Example\.zip");
        server.WaitFor(@"\[plugins\] Enabled Example v1\.0");
        server.WaitFor(@"Could not load .*requires API 3\.0");
        server.WaitFor(@"server v1\.15\.0 on port " + server.Port);
        Assert.True(File.Exists(Path.Combine(plugins, "Example", "ExamplePlugin.dll")));

        using var client = new JoinClient(server, accounts, certificate);
        // The plugin's welcome line carries the generated player name, which the later replies and
        // the op command need.
        string name = Regex.Match(client.WaitForMessage("! Try /hello."), "Welcome, (.+)! Try /hello").Groups[1].Value;
        client.Send(Net.Command, w => w.Write("/hello"));
        Assert.Equal($"Hello, {name}! 1 player(s) online.", client.WaitForMessage("Hello, "));
        client.Send(Net.Command, w => w.Write("/help"));
        Assert.Equal("/hello  -  Says hello", client.WaitForMessage("Says hello"));
        client.Send(Net.Chat, w => w.Write("!shout quiet words"));
        client.WaitForFrame(Net.ChatMsg, r => r.ReadString() == name + ": QUIET WORDS");

        WriteExampleZip(Path.Combine(plugins, "Example.zip"), "1.1");
        server.Type("op " + name);
        server.WaitFor("Granted admin to " + name);
        client.Send(Net.Command, w => w.Write("/reload"));
        // The player must be op before /reload. Three plugins are enabled both before and after
        // the reload, and the backups folder must then hold exactly one snapshot with the old
        // plugin.yml.
        client.WaitForMessage("Reloaded plugins: 3 enabled (previously 3).");
        server.WaitFor(@"\[plugins\] Enabled Example v1\.1");
        Assert.Contains("version: 1.1", File.ReadAllText(Path.Combine(plugins, "Example", "plugin.yml")));
        Assert.True(File.Exists(Path.Combine(Assert.Single(Directory.GetDirectories(Path.Combine(directory, ".plugin-backups"))), "plugin.yml")));
    }

    [Fact]
    public void CarityAnswersThroughTheFallbackTheOllamaStandInAndTheLocalModel()
    {
        int ollamaPort = ServerProcess.FreePort();
        using var ollama = new ServerProcess("Ollama.dll", null, null, ollamaPort, "--port", ollamaPort.ToString());
        ollama.WaitFor("Now listening on");
        string directory = Directory.CreateTempSubdirectory("alritix-carity-").FullName;
        Directory.CreateDirectory(Path.Combine(directory, "Plugins", "CarityCompanion"));
        File.WriteAllText(Path.Combine(directory, "Plugins", "CarityCompanion", "config.json"),
            $$"""{"UseOllama": false, "OllamaUrl": "http://127.0.0.1:{{ollamaPort}}/api/chat", "OllamaModel": "tiny", "QuestionCooldownSeconds": 0}""");

        using var accounts = JoinClient.StartAccountService();
        using var server = ServerProcess.StartServer(directory, JoinClient.ServerEnvironment(accounts));
        string certificate = server.WaitFor("Server certificate SHA-256: ").Split(": ")[1].Trim();
        server.WaitFor("CarityCompanion enabled. Dialogue: fallback");
        server.WaitFor(@"server v1\.15\.0 on port " + server.Port);
        using var client = new JoinClient(server, accounts, certificate);
        client.WaitForMessage("Use /carity spawn");
        client.Send(Net.Command, w => w.Write("/carity spawn"));
        client.WaitForMessage("Carity floats into the world.");
        client.WaitForMessage("[Carity] Hello. I am Carity");

        client.Send(Net.Chat, w => w.Write("@carity help"));
        client.WaitForMessage("[Carity] Stay close. I can help you notice things.");

        // After this toggle, answers come from the HTTP service, whose reply repeats the question
        // and counts its words ("how are you?" is 3).
        client.Send(Net.Command, w => w.Write("/carity toggle llm on"));
        client.WaitForMessage("llm=on.");
        client.Send(Net.Chat, w => w.Write("@carity how are you?"));
        client.WaitForMessage("[Carity] (tiny stand-in) You said \"how are you?\" - 3 words, noted.");
        // A greeting that names a time of day is talked to, and only a request changes the time.
        client.Send(Net.Chat, w => w.Write("@carity good morning"));
        client.WaitForMessage("[Carity] (tiny stand-in) You said \"good morning\" - 2 words, noted.");
        client.Send(Net.Chat, w => w.Write("@carity set the time to dusk"));
        client.WaitForMessage("[Carity] Time set to dusk.");

        Directory.CreateDirectory(Path.Combine(directory, "Models"));
        // Once a model file exists under Models, the next answer may contain only orb, glow, hum
        // and periods, and up to 120 s is allowed for it.
        TinyGguf.Write(Path.Combine(directory, "Models", "carity.gguf"));
        client.Send(Net.Chat, w => w.Write("@carity what do you see"));
        Assert.Matches(@"^\[Carity\] ( ?(orb|glow|hum|\.))+$", client.WaitForMessage("[Carity] ", 120));
    }
}
