/*
 * xUnit tests that drive the game through the Sim helper. Each test builds a fresh Sim, steps it
 * with encoded hand input and grab or throw commands, then reads components straight out of the
 * frame through unsafe pointers. They cover spawning, the car queue at the repair stop, grabbing
 * and throwing, pumping through nozzles and sockets, fire, and parent-child transforms.
 */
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

        foreach (var created in sim.Events.OfType<EventPlayerCreated>())
        {
            var player = (Player*)sim.F.GetEntity(created.Player);
            // Spawn X is twice the owner index, so owner 1 stands at X 2.
            Assert.Equal(player->Fields.Owner * 2, player->Transform3D.Position.X);
            Assert.DoesNotContain(new[] { player->Fields.Head, player->Fields.LeftHand, player->Fields.RightHand }, part => sim.F.GetBodyPart(part) == null);
        }

        var cars = sim.F.GetAllCars();
        Assert.True(cars.Next());
        Assert.Equal(1, cars.Current->Fields.PathIndex);
        Assert.InRange(D(cars.Current->Transform3D.Position.X), -4.98, -4.97);
        // 46341 raw is about 0.7071, or sin(45°), which is the Y component of a quaternion turned
        // 90 degrees about Y.
        Assert.Equal(FP.FromRaw(46341), cars.Current->Transform3D.Rotation.Y);
    }

    [Fact]
    public void InputPlacesHeadAndHandsAroundThePlayerUnlessHeadPosIsZero()
    {
        var sim = new Sim();
        sim.P1->Transform3D.Position = new FPVector3(3, 0, 0);
        // With the player moved to X 3, hand offsets of -1 and 1 put the hands at X 2 and X 4.
        // This shows that hand input is relative to the player.
        sim.Step(Input(Pos(-1, 1, 0.5), Pos(1, 1, 0.5)));
        Assert.Equal(1.5, D(sim.F.GetBodyPart(sim.P1->Fields.Head)->Transform3D.Position.Y));
        Assert.Equal(2, D(sim.Hand(true)->Transform3D.Position.X));
        Assert.Equal(4, D(sim.Hand(false)->Transform3D.Position.X));

        // An all-zero input leaves the left hand where the previous tick put it.
        sim.Step(new byte[49]);
        Assert.Equal(2, D(sim.Hand(true)->Transform3D.Position.X));
    }

    [Fact]
    public void CarsWaitAtTheRepairStopUntilTheButtonAndABlockedNodeHoldsTheNext()
    {
        var sim = new Sim();
        byte[] idle = Input(Pos(0, 1, 0)), atButton = Input(Pos(1, 1, 0)), press = Input(Pos(1, 1, 0), buttons: 1);
        // After 80 ticks the first car sits at the stop near X 0, while the second is still held
        // at path index 0.
        sim.Step(idle, ticks: 80);
        var cars = sim.F.GetAllCars();
        cars.Next();
        EntityRef<Car> first = cars.Current->EntityRef;
        cars.Next();
        EntityRef<Car> second = cars.Current->EntityRef;
        Assert.False(cars.Next());
        Assert.Equal(first, sim.F.Global->CurrentCar);
        Assert.InRange(D(sim.F.GetCar(first)->Transform3D.Position.X), -0.1, 0.1);
        Assert.Equal(0, sim.F.GetCar(second)->Fields.PathIndex);

        sim.Step(atButton);
        // Pressing at the button position releases the current car. Within 30 ticks that car is
        // destroyed and the second car becomes current.
        sim.Step(press);
        sim.Step(idle, ticks: 30);
        Assert.True(sim.F.GetCar(first) == null);
        Assert.Equal(second, sim.F.Global->CurrentCar);

        sim.Step(atButton);
        // The second car is still current after this press. Only the later press, after ten more
        // ticks, is checked to set IsExiting.
        sim.Step(press);
        Assert.Equal(second, sim.F.Global->CurrentCar);
        sim.Step(atButton, ticks: 10);
        sim.Step(press);
        Assert.True(sim.F.GetCar(second)->Fields.IsExiting);
    }

    [Fact]
    public void HandsGrabTheNearestGrabbableAndThrowIt()
    {
        var sim = new Sim();
        var hands = Input(Pos(0, 0.5, 1), Pos(0.5, 0.5, 1));
        sim.Step(hands);
        // Button value 1 makes the left hand take the pump handle, while the Grab command gives
        // the nozzle to the right hand.
        sim.Step(Input(Pos(0, 0.5, 1), Pos(0.5, 0.5, 1), 1), Grab(false));
        var handle = sim.F.GetPumpHandle(sim.Pump->Fields.PumpHandle);
        var nozzle = sim.Nozzle(false);
        Assert.Equal(sim.Hand(true)->EntityRef, handle->Grabbable.Holder);
        Assert.Equal(sim.Hand(false)->EntityRef, nozzle->Grabbable.Holder);

        // Releasing the button frees the handle and the throw frees the nozzle. The nozzle rises
        // above 0.6 on the next tick.
        sim.Step(hands, Throw(false, 100));
        Assert.False(handle->Grabbable.IsHeld() || nozzle->Grabbable.IsHeld());
        sim.Step(hands);
        Assert.True(D(nozzle->Transform3D.Position.Y) > 0.6);
    }

    [Fact]
    public void PumpingMovesWaterFromTheInputNozzleOrSpraysAirWithoutASocket()
    {
        var sim = new Sim();
        sim.AttachInputNozzle();
        sim.PullHandle();
        // With the input nozzle attached, pulling the handle lowers the socket's fluid below 4.6
        // and gives water splats. Without the nozzle the splats are air.
        Assert.True(D(sim.First<Socket>(Socket.TypeId)->Fields.FluidAmount) < 4.6);
        Assert.Contains(sim.Events, e => e is EventSpawnGlobuleSplat { FluidType: FluidType.Water });

        var dry = new Sim();
        dry.PullHandle();
        Assert.Contains(dry.Events, e => e is EventSpawnGlobuleSplat { FluidType: FluidType.Air });
    }

    [Fact]
    public void NozzlesAttachWhenLetGoOverASocketDetachWhenGrabbedAndSpillOtherFluids()
    {
        var sim = new Sim();
        sim.AttachInputNozzle();
        var nozzle = sim.Nozzle(true);
        var none = EntityRef<Socket>.None;
        Assert.NotEqual(none, nozzle->Fields.AttachedSocket);
        Assert.Single(sim.Events.OfType<EventAttachNozzle>());

        var inSocket = Pos(-0.9, 0.5, 1);
        // The right hand rests in the socket and then presses button 2, which grabs the nozzle and
        // detaches it.
        sim.Step(Input(0, inSocket));
        sim.Step(Input(0, inSocket, 2));
        Assert.Equal(none, nozzle->Fields.AttachedSocket);
        Assert.Single(sim.Events.OfType<EventDetachNozzle>());

        sim.Step(Input(0, inSocket), ticks: 2);
        sim.PullHandle();
        Assert.NotEqual(none, nozzle->Fields.AttachedSocket);
        // The left hand drops 0.1 per tick from Y 1 until the nozzle leaves its socket. The nozzle
        // must then be dynamic with an X force above 0.9.
        for (int i = 10; nozzle->Fields.AttachedSocket != none; i--)
        {
            sim.Step(Input(Pos(0, i * 0.1, 1), 0, 1));
        }

        Assert.True(nozzle->DynamicBody3D.IsDynamic && D(nozzle->DynamicBody3D.Force.X) > 0.9);
    }

    [Fact]
    public void WaterLowersAFireAirRaisesABigOneAndGlobulesSplatOnTheGround()
    {
        foreach (var water in new[] { false, true })
        {
            var sim = new Sim();
            if (water)
            {
                sim.AttachInputNozzle();
            }

            var flame = sim.First<FlammablePoint>(FlammablePoint.TypeId);
            // FireAmount starts at 0.6 (0.2 times 3), so each run can check that water lowered it
            // and air raised it.
            flame->Fields.FireAmount = FP._0_20 * 3;
            sim.Step(Input(0, Pos(0.5, 0.1, 1)), ticks: 10);
            sim.Step(Input(0, Pos(0.5, 0.1, 1), 2));
            sim.PullHandle(Pos(0.5, 1, 1.5), 2);
            Assert.Equal(water, flame->Fields.FireAmount < FP._0_20 * 3);
            Assert.Equal(!water, flame->Fields.FireAmount > FP._0_20 * 3);
            Assert.Contains(sim.Events, e => e is EventSpawnGlobuleSplat s && D(s.Position.Z) > 2);
        }
    }

    [Fact]
    public void ChildrenFollowTheirParentAndAreDestroyedWithIt()
    {
        var sim = new Sim();
        sim.Step(Input(Pos(0, 0.5, 1)));
        sim.Step(Input(Pos(0, 0.5, 1), buttons: 1));
        // Holding the left button while the hand moves to Z 1.5 carries the grabbed handle there.
        sim.Step(Input(Pos(0, 1, 1.5), buttons: 1), ticks: 2);
        var handle = sim.F.GetPumpHandle(sim.Pump->Fields.PumpHandle);
        Assert.Equal(1.5, D(handle->Transform3D.Position.Z));

        // Destroying the hand also removes the handle it holds, because a child goes with its
        // parent.
        sim.F.DestroyEntity((Entity*)sim.Hand(true));
        Assert.True(sim.F.GetPumpHandle(sim.Pump->Fields.PumpHandle) == null);
    }
}
