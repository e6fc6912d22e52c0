/*
 * Plays a replay from the command line. It loads the asset database and the replay from JSON,
 * starts a session, gives the replay's input history to the provider, and services the session
 * until the provider is finished. An optional third path is checked against when that file exists.
 * When it does not exist, checksums are recorded during playback and written to that path
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;

namespace Quantum
{
    /// <summary>Plays a replay; an existing checksum file is verified, a new one recorded.</summary>
    public static class ReplayFileViewer
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: ReplayFileViewer <database.json> <replay.json> [<checksums.json>]");
                return 1;
            }

            // Only the database and the replay must exist. A missing checksum path is not an
            // error, because it selects recording.
            foreach (var path in args.Take(2).Where(path => !File.Exists(path)))
            {
                Console.Error.WriteLine($"File not found: {path}");
                return 1;
            }

            IReplaySerializer serializer = new JsonReplaySerializer();
            var container = new SessionContainer
            {
                databaseFile = serializer.LoadFrom<DatabaseFile>(File.ReadAllText(args[0])),
                replayFile = serializer.LoadFrom<ReplayFile>(File.ReadAllText(args[1]))
            };
            container.Start();
            container.provider.ImportFromList(container.replayFile.InputHistory);

            var game = (QuantumGame)container.game;
            var checksumPath = args.ElementAtOrDefault(2);
            if (checksumPath != null)
            {
                game.VerifyChecksums = File.Exists(checksumPath);
                game.ChecksumFile = game.VerifyChecksums
                    ? serializer.LoadFrom<ChecksumFile>(File.ReadAllText(checksumPath))
                    : new ChecksumFile();
            }

            var ticks = 0;
            // ticks counts Service calls. The loop's only exit is the provider reporting Finished.
            for (; !container.provider.Finished; ticks++)
            {
                container.Service();
            }

            Console.WriteLine($"Played {ticks} ticks");
            // Only a recording run writes the file, so a verifying run leaves the stored checksums
            // unchanged.
            if (checksumPath != null && !game.VerifyChecksums)
            {
                using var stream = File.Create(checksumPath);
                serializer.SaveTo(game.ChecksumFile, stream);
            }

            container.Destroy();
            return 0;
        }
    }
}
