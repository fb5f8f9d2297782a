// Stand-in for the game's lobby server: the console program. Serves on 127.0.0.1 (port 7860, the
// address of the server list's "This PC" row, unless -port names another), reads the tables of the
// install that -gameRoot names (the repository's stubs/GameData by default) and the server's own
// console from standard input; `help` lists its commands.
//   dotnet run --project stubs/LobbyServer [-- -port N] [-gameRoot FOLDER]
using System;
using System.Threading;

namespace LobbyServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 7860;
            string gameRoot = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "-port" && !int.TryParse(args[i + 1], out port))
                {
                    Console.Error.WriteLine("-port takes a number");
                    return 2;
                }
                if (args[i] == "-gameRoot") gameRoot = args[i + 1];
            }
            using var lobby = new Lobby();
            if (gameRoot != null) lobby.GameRoot = gameRoot;
            // The game's own rules that the stand-in runs (ChaseRules' splits) read the same install.
            DriftCity.DriftCityData.Mount(lobby.GameRoot);
            lobby.Start(port);
            Console.WriteLine($"Lobby server stand-in on ws://127.0.0.1:{port} (type help for the console's commands)");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.Write(lobby.Command(line));
                if (lobby.Stopped) return 0;
            }
            // Without a console (input closed) the server keeps serving until it is stopped.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
