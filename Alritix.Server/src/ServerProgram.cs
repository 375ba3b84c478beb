/*
 * Reads an optional port from the first argument, runs the dedicated server, and turns the outcome
 * into an exit code.
 */
using System;

namespace Alritix;

public static class ServerProgram
{
    public static int Main(string[] args)
    {
        int port = Net.DefaultPort;
        // A non-numeric first argument prints usage and exits with code 2. Arguments after the
        // first are ignored.
        if (args.Length != 0 && !int.TryParse(args[0], out port))
        {
            Console.Error.WriteLine("Usage: Alritix.Server [port]");
            return 2;
        }

        try
        {
            NetServer.RunDedicated(port);
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception that escapes the server is printed in full and gives exit code 1.
            Console.Error.WriteLine($"Server stopped unexpectedly: {ex}");
            return 1;
        }
    }
}
