/*
 * Exercises the client library without a game server: sign-in against a stub account service
 * process, the saved login, the launcher handoff after an outdated-client kick, per-world player
 * saves and the chunk streaming budgets. A module initializer points XDG_DATA_HOME at a
 * per-process temp folder before any test runs, so GameData.Root and every local save land there,
 * and deletes the folder when the process exits.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Alritix;
using Xunit;

static class TestGameData
{
        /// <summary>GameData.Root follows LocalApplicationData (XDG_DATA_HOME here), so every local save the tests make lands in a temp folder.</summary>
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "alritix-tests-" + Environment.ProcessId);

    /// <summary>
    /// A module initializer runs when the assembly loads, before any test. On Unix, .NET resolves
    /// LocalApplicationData from XDG_DATA_HOME.
    /// </summary>
    [ModuleInitializer]
    internal static void PointGameDataAtTemp()
    {
        // GetFolderPath answers "" for a folder that doesn't exist, so it is made first.
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        // Errors are swallowed so a folder still in use cannot throw during process exit.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Home, true); } catch { } };
    }
}

public class AuthClientTests
{
    [Fact]
    public async Task SignsInAgainstTheAccountServiceStandIn()
    {
        var stub = JoinClient.StartAccountService("""
            {"accounts": [{"username": "alice", "password": "alice-password", "name": "Alice"}],
             "microsoftAccount": "alice", "autoApproveDevice": true}
            """);
        string url = JoinClient.Url(stub) + "/";
        try
        {
            // A wrong password reaches the running service and is refused, which is reported apart
            // from a service that cannot be reached (the last assertion).
            Assert.Equal(AuthOutcome.BadCredentials, (await AuthClient.LoginAsync(url, "alice", "not-her-password")).Outcome);

            var password = await AuthClient.LoginAsync(url, "alice", "alice-password");
            Assert.Equal((AuthOutcome.Success, "alice", "Alice"), (password.Outcome, password.Tag, password.Name));

            // Opening the browser fails quietly where there is none; the stand-in approves on the first poll.
            var microsoft = await AuthClient.LoginWithMicrosoftAsync(url);
            Assert.Equal((AuthOutcome.Success, "alice", "Alice"), (microsoft.Outcome, microsoft.Tag, microsoft.Name));
            Assert.False(string.IsNullOrEmpty(microsoft.Token));

            // The token from the Microsoft sign-in is accepted on its own, while an arbitrary
            // string is refused.
            var token = await AuthClient.LoginWithTokenAsync(url, microsoft.Token);
            Assert.Equal((AuthOutcome.Success, "alice", "Alice"), (token.Outcome, token.Tag, token.Name));
            Assert.Equal(AuthOutcome.BadCredentials, (await AuthClient.LoginWithTokenAsync(url, "forged")).Outcome);
        }
        finally
        {
            // Disposed in finally so the service process stops even when an assertion fails; the
            // check after this block needs it gone.
            stub.Dispose();
        }
        Assert.Equal(AuthOutcome.Unreachable, (await AuthClient.LoginAsync(url, "alice", "alice-password")).Outcome);
    }
}

public class LocalClientDataTests
{
    [Fact]
    public void SavedLoginLoadsBackUntilCleared()
    {
        Assert.StartsWith(TestGameData.Home, GameData.Root);
        Credentials.Save("alice", "Alice", "pass=word");
        var saved = Credentials.Load().Value;
        Assert.Equal(("alice", "Alice", "pass=word", false), (saved.Tag, saved.Name, saved.Password, saved.IsMicrosoft));

        // A Microsoft login replaces the password one; its empty name loads back as the tag, and
        // it carries a token but no password.
        Credentials.SaveMicrosoft("bob", "", "game-token");
        saved = Credentials.Load().Value;
        Assert.Equal(("bob", "bob", null, "game-token", true), (saved.Tag, saved.Name, saved.Password, saved.Token, saved.IsMicrosoft));

        Credentials.Clear();
        Assert.Null(Credentials.Load());
    }

    [Fact]
    public void KickTextHandsTheServerVersionToTheLauncher()
    {
        // The version is the text after the 'v', without the closing period; text with no version
        // gives false.
        Assert.True(LauncherHandoff.TryReadRequiredVersion("Outdated client: this server is running v1.4.2.", out string version));
        Assert.Equal("1.4.2", version);
        Assert.False(LauncherHandoff.TryReadRequiredVersion("Server is full.", out _));
        if (OperatingSystem.IsWindows()) return;

        string dir = Directory.CreateTempSubdirectory("alritix-launcher").FullName;
        string launcher = Path.Combine(dir, "launcher.sh"), output = Path.Combine(dir, "args.txt");
        // The script writes its arguments to a temp file and renames it, so the file appears
        // complete and the poll below never reads it half written.
        File.WriteAllText(launcher, $"#!/bin/sh\nprintf '%s ' \"$@\" > '{output}.tmp' && mv '{output}.tmp' '{output}'\n");
        File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("ALRITIX_LAUNCHER", launcher);
        try
        {
            Assert.True(LauncherHandoff.TryStart(version, "::1", 25599, out string error), error);
            for (var until = DateTime.UtcNow.AddSeconds(10); !File.Exists(output) && DateTime.UtcNow < until;) Thread.Sleep(50);
            // The protocol argument keeps only major.minor of 1.4.2, the IPv6 host is bracketed
            // before the port, and printf leaves a trailing space.
            Assert.Equal("--protocol 1.4 --connect [::1]:25599 ", File.ReadAllText(output));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ALRITIX_LAUNCHER", null);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void PlayerSaveLoadsBackPerWorld()
    {
        var inventory = new int[Items.Count];
        // Slot 3 and the last slot are set, so dropped or shifted slots would not compare equal.
        inventory[3] = 12;
        inventory[Items.Count - 1] = 1;
        PlayerStore.Save("clientlib", "my world", inventory, [ItemType.IronHelmet, ItemType.None, ItemType.IronChestplate],
            new Vector3(1.5f, 70f, -3f), 33, 20, -5);

        var loaded = PlayerStore.Load("clientlib", "my world");
        Assert.True(loaded.Loaded);
        Assert.Equal(inventory, loaded.Inventory);
        // Three saved armour pieces come back as five slots, the extra two None.
        Assert.Equal([ItemType.IronHelmet, ItemType.None, ItemType.IronChestplate, ItemType.None, ItemType.None], loaded.Armor);
        // The -5 points given at save load back as 0.
        Assert.Equal((new Vector3(1.5f, 70f, -3f), 33, 20, 0), (loaded.Pos, loaded.Health, loaded.Hunger, loaded.Points));

        PlayerStore.Delete("clientlib", "my world");
        var fresh = PlayerStore.Load("clientlib", "my world");
        // Once deleted, Load reports nothing loaded and starts health and hunger at 40.
        Assert.Equal((false, 40, 40), (fresh.Loaded, fresh.Health, fresh.Hunger));
    }

    [Fact]
    public void StreamingCapsClimbWhileFastAndSnapBackOnAStall()
    {
        // From (1,1) with 5 ms timings both caps climb by one; (8,16) stays put.
        Assert.Equal((2, 2), ChunkStreamingBudget.NextBudgets(1, 1, false, true, true, 5, 5));
        Assert.Equal((8, 16), ChunkStreamingBudget.NextBudgets(8, 16, false, true, true, 5, 5));
        // 20 ms holds the install cap (fill 18, collapse 30) but collapses the mesh cap (collapse 16).
        Assert.Equal((5, 1), ChunkStreamingBudget.NextBudgets(5, 5, false, true, true, 20, 20));
        // With the second flag false the install cap drops from 5 to 1 while the mesh cap stays at
        // 5.
        Assert.Equal((1, 5), ChunkStreamingBudget.NextBudgets(5, 5, false, false, true, 0, 8));
        // With the first flag set, even 99 ms timings leave both caps at 5.
        Assert.Equal((5, 5), ChunkStreamingBudget.NextBudgets(5, 5, true, false, false, 99, 99));
        Assert.Equal((int.MaxValue, 4, 2), (ChunkStreamingBudget.UploadBudget(0), ChunkStreamingBudget.UploadBudget(10), ChunkStreamingBudget.UploadBudget(2)));
    }
}
