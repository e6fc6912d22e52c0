/*
 * Drives a deterministic Quantum session from a recorded replay and asset database, one tick per
 * call. Each tick it feeds input for player index 0 and an empty input for player index 1, then
 * collects the frame's events. Pointer helpers find each entity type's first entity in the current
 * frame. Static helpers pack hand positions, buttons and RPC bytes for that input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Photon.Deterministic;
using Quantum;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Plays the sample level a tick a call, player 1 sending input in README's layouts.</summary>
public unsafe class Sim
{
    public static readonly IReplaySerializer Json = new JsonReplaySerializer();
    public readonly SessionContainer Container = new SessionContainer
    {
        replayFile = Json.LoadFrom<ReplayFile>(File.ReadAllText("data/replay.json")),
        databaseFile = Json.LoadFrom<DatabaseFile>(File.ReadAllText("data/database.json"))
    };
    /// <summary>
    /// Collects events from the start frame and from every stepped tick, so tests can search the
    /// whole run.
    /// </summary>
    public readonly List<EventBase> Events = new List<EventBase>();
    int _tick;

    public Sim()
    {
        // Set before Start so the session runs at this rate from its first tick.
        Container.replayFile.DeterministicConfig.UpdateFPS = 20;
        Container.Start();
        Events.AddRange(F.Events);
    }

    public Frame F => ((QuantumGame)Container.game).Frame;
    /// <summary>
    /// Assumes a type's first entity sits at index type * Frame.Capacity with version 1.
    /// </summary>
    public T* First<T>(int type) where T : unmanaged => (T*)F.GetEntity(new EntityRef { Index = type * Frame.Capacity, Version = 1 });
    public Player* P1 => First<Player>(Player.TypeId);
    public Pump* Pump => First<Pump>(Quantum.Pump.TypeId);
    public BodyPart* Hand(bool left) => F.GetBodyPart(left ? P1->Fields.LeftHand : P1->Fields.RightHand);
    public PumpNozzle* Nozzle(bool input) => F.GetPumpNozzle(input ? Pump->Fields.InputNozzle : Pump->Fields.OutputNozzle);

    public void Step(byte[] data, byte[] rpc = null, int ticks = 1)
    {
        for (int i = 0; i < ticks; i++)
        {
            _tick++;
            Container.provider.InjectInput(new DeterministicTickInput { Tick = _tick, Data = data, Rpc = rpc }, true);
            // Player index 1 also needs an input for each tick before Service can advance.
            Container.provider.InjectInput(new DeterministicTickInput { Tick = _tick, PlayerIndex = 1 }, true);
            Container.Service();
            Events.AddRange(F.Events);
        }
    }

    /// <summary>
    /// Reads FP as 16.16 fixed point: raw 98304 gives 1.5.
    /// </summary>
    public static double D(FP value) => value.RawValue / 65536.0;

    /// <summary>
    /// Packs three 10-bit fields, each (v + 4) * 128, so values fit from -4 up to just under 4;
    /// Pos(0, 1.5, 0) gives 512, 704, 512.
    /// </summary>
    public static uint Pos(double x, double y, double z) =>
        (uint)((x + 4) * 128) << 20 | (uint)((y + 4) * 128) << 10 | (uint)((z + 4) * 128);

    public static byte[] Input(uint left, uint right = 0, int buttons = 0)
    {
        var data = new byte[25];
        // Pairs the head, left and right positions with a fixed 3u << 30 word each.
        foreach (var (offset, value) in new[] { (0, Pos(0, 1.5, 0)), (4, 3u << 30), (8, left), (12, 3u << 30), (16, right), (20, 3u << 30) })
        {
            BitConverter.GetBytes(value).CopyTo(data, offset);
        }

        data[24] = (byte)buttons;
        return data;
    }

    public static byte[] Grab(bool left) => new byte[] { 1, (byte)(left ? 1 : 0) };
    /// <summary>
    /// Byte 8 carries the vertical velocity.
    /// </summary>
    public static byte[] Throw(bool left, byte velocityY) => new byte[] { 2, (byte)(left ? 1 : 0), 0, 0, 0, 0, 0, 0, velocityY, 0, 0, 0, 0, 0 };

    /// <summary>The right hand takes the input nozzle and lets it go over the water socket.</summary>
    public void AttachInputNozzle()
    {
        Step(Input(0, Pos(-0.5, 0.5, 1)));
        // Button 2 grabs, moving the hand for three ticks carries the nozzle, and clearing the
        // button releases it.
        Step(Input(0, Pos(-0.5, 0.5, 1), 2));
        Step(Input(0, Pos(-1, 0.5, 1), 2), ticks: 3);
        Step(Input(0, Pos(-1, 0.5, 1)), ticks: 2);
    }

    /// <summary>The left hand takes the pump handle and pulls it up while the right hand stays.</summary>
    public void PullHandle(uint right = 0, int rightButton = 0)
    {
        Step(Input(Pos(0, 0.5, 1), right, rightButton));
        // Raises the left hand in 0.1 steps from 0.5 to 1.0, holding button 1.
        for (int i = 0; i <= 5; i++)
        {
            Step(Input(Pos(0, 0.5 + 0.1 * i, 1), right, 1 | rightButton));
        }

        Step(Input(Pos(0, 1, 1), right, 1 | rightButton), ticks: 20);
    }
}
