using System.Linq;
using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;
using static Sim;

public unsafe class GameTests
{
    [Fact]
    public void StartPlacesPlayersAtTheirSpawnPointsAndTheFirstCarOnThePath()
    {
        var sim = new Sim();
        Assert.Equal(2, sim.Events.OfType<EventPlayerCreated>().Count());
        sim.Step(null);

        var players = sim.F.GetAllPlayers();
        var spawnX = new[] { 0, 2 };
        for (int i = 0; players.Next(); i++)
        {
            Assert.Equal(spawnX[i], players.Current->Transform3D.Position.X);
            Assert.True(sim.F.GetBodyPart(players.Current->Fields.Head) != null && sim.F.GetBodyPart(players.Current->Fields.RightHand) != null);
        }

        var cars = sim.F.GetAllCars();
        Assert.True(cars.Next());
        Assert.Equal(1, cars.Current->Fields.PathIndex);
        Assert.InRange(D(cars.Current->Transform3D.Position.X), -4.8, -4.7);
        Assert.Equal(FP.FromRaw(46341), cars.Current->Transform3D.Rotation.Y);
    }
}
