/*
 * Tests replay persistence and playback: JSON round trips of replay and database files, the
 * viewer's record-then-verify checksum runs with a tampered entry and a missing file, and the
 * provider exporting complete ticks and finishing an imported list.
 */
using System;
using System.IO;
using System.Linq;
using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;
using static Sim;

public class ReplayTests
{
    /// <summary>
    /// Saves to a memory stream and reloads from its bytes, so only what the JSON serializer keeps
    /// survives.
    /// </summary>
    static T RoundTrip<T>(T value)
    {
        var stream = new MemoryStream();
        Json.SaveTo(value, stream);
        return Json.LoadFrom<T>(stream.ToArray());
    }

    [Fact]
    public void SerializerRoundTripKeepsReplaysAndAssetTypes()
    {
        var replay = RoundTrip(Json.LoadFrom<ReplayFile>(File.OpenRead("data/replay.json")));
        Assert.Equal(10, replay.DeterministicConfig.UpdateFPS);
        // This replay's input is 25 bytes, shorter than the 49 bytes ReadInput decodes, so the
        // rest reads as zero.
        Assert.Equal(25, replay.InputHistory[19].Inputs[0].Data.Length);

        var level = Assert.IsType<LevelData>(RoundTrip(Json.LoadFrom<DatabaseFile>(File.ReadAllText("data/database.json"))).Database[2]);
        Assert.True(level.CarPath[1].IsRepairStop);
        Assert.Equal(0.5, D(level.SocketSpawnPositions[0].SpawnPosition.Y));
    }

    [Fact]
    public void ViewerRecordsChecksumsVerifiesThemAndReportsAChangedOneOrAMissingFile()
    {
        var checksums = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        var (errors, stderr) = (new StringWriter(), Console.Error);
        Console.SetError(errors);
        string[] args = { "data/database.json", "data/replay.json", checksums };
        // The first run records checksums to the new temp file and the second verifies against
        // them. Neither run may write to stderr.
        Assert.Equal(0, ReplayFileViewer.Main(args));
        Assert.Equal(0, ReplayFileViewer.Main(args));
        Assert.Equal("", errors.ToString());

        var file = Json.LoadFrom<ChecksumFile>(File.ReadAllText(checksums));
        // Changing entry 4 must be reported as frame 5, so the entries start at tick 1. The viewer
        // still returns 0 on a mismatch.
        file.Checksums[4].ChecksumAsLong++;
        using (var stream = File.Create(checksums))
        {
            Json.SaveTo(file, stream);
        }

        Assert.Equal(0, ReplayFileViewer.Main(args));
        Assert.Equal(1, ReplayFileViewer.Main(new[] { "missing.json", "data/replay.json" }));
        Console.SetError(stderr);
        Assert.StartsWith("Checksum mismatch in frame 5:", errors.ToString());
        Assert.Contains("missing.json", errors.ToString());
    }

    [Fact]
    public void ProviderExportsCompleteTicksAndPlaysAnImportedListToTheEnd()
    {
        var recorder = new InputProvider(2);
        for (int tick = 1; tick <= 3; tick++)
        {
            // Tick 3 only gets player 0's input, so exporting up to 3 yields ticks 1 and 2.
            for (int player = 0; player < (tick == 3 ? 1 : 2); player++)
            {
                recorder.OnInputConfirmed(null, new DeterministicTickInput { Tick = tick, PlayerIndex = player, Data = new byte[] { 1 } });
            }
        }

        var list = recorder.ExportToList(3);
        Assert.Equal(new[] { 1, 2 }, list.Select(set => set.Tick));

        var sim = new Sim();
        sim.Container.provider.ImportFromList(list);
        // The provider is not finished after one Service call but is after the second, one call
        // for each imported tick.
        sim.Container.Service();
        Assert.False(sim.Container.provider.Finished);
        sim.Container.Service();
        Assert.True(sim.Container.provider.Finished);
    }
}
