/*
 * Runs a built program of the solution under the dotnet host with all three standard streams
 * redirected. Stdout and stderr feed one queue that WaitFor drains line by line. Tests start the
 * process, await expected lines, type console commands, then dispose it, which kills the whole
 * process tree if it is still running.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

/// <summary>A program of the solution run as its own process in a scratch folder, with its console read line by line.</summary>
sealed class ServerProcess : IDisposable
{
    readonly Process process;
    readonly BlockingCollection<string> lines = new();
    public readonly string Directory;
    public readonly int Port;

    /// <summary>
    /// Binding port 0 makes the OS pick an unused loopback port. The listener is stopped at once so
    /// the child process can bind that port.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Starts Alritix.Server on a free port in a new scratch folder (or the one given).</summary>
    public static ServerProcess StartServer(string directory = null, Dictionary<string, string> environment = null, string port = null)
    {
        int free = FreePort();
        // The port argument may be any text, as the usage test needs, while Port still holds the
        // free number.
        return new ServerProcess("Alritix.Server.dll", directory, environment, free, port ?? free.ToString());
    }

    public ServerProcess(string dll, string directory, Dictionary<string, string> environment, int port, params string[] args)
    {
        Port = port;
        Directory = directory ?? System.IO.Directory.CreateTempSubdirectory("alritix-server-").FullName;
        // DOTNET_HOST_PATH, when set, names the dotnet host; otherwise "dotnet" is resolved from
        // PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            UseShellExecute = false, WorkingDirectory = Directory,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment["SERVER_PERF"] = "0";
        // Caller variables are applied after SERVER_PERF, so they can override it.
        foreach (var (key, value) in environment ?? new()) start.Environment[key] = value;
        process = Process.Start(start);
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    /// <summary>Waits for a console line matching the pattern and returns it; fails after the timeout.</summary>
    public string WaitFor(string pattern, int seconds = 60)
    {
        var regex = new Regex(pattern);
        var seen = new List<string>();
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until;)
            if (lines.TryTake(out string line, 250))
            {
                seen.Add(line);
                if (regex.IsMatch(line)) return line;
            }
        throw new TimeoutException($"No line matching '{pattern}'. Output:\n" + string.Join("\n", seen));
    }

    public void Type(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }

    public int WaitForExit(int seconds = 60)
    {
        if (!process.WaitForExit(seconds * 1000)) throw new TimeoutException("The process did not exit.");
        return process.ExitCode;
    }

    public void Dispose()
    {
        if (!process.HasExited) { process.Kill(true); process.WaitForExit(); }
        process.Dispose();
    }
}
