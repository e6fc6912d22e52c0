using System;
using System.Collections.Generic;
using System.IO;
using Photon.Deterministic;
using Quantum;

/// <summary>Runs the sample level through SessionContainer, one tick a call, with inputs in README's layouts.</summary>
public unsafe class Sim
{
    public static readonly IReplaySerializer Json = new JsonReplaySerializer();
    public const uint Identity = 3u << 30;
    public readonly SessionContainer Container;
    public readonly List<EventBase> Events = new List<EventBase>();
    public int Tick;

    public Sim()
    {
        var replay = Json.LoadFrom<ReplayFile>(File.ReadAllText("data/replay.json"));
        Container = new SessionContainer { replayFile = replay, databaseFile = Json.LoadFrom<DatabaseFile>(File.ReadAllText("data/database.json")) };
        Container.Start();
        Events.AddRange(F.Events);
    }

    public Frame F => ((QuantumGame)Container.game).Frame;
    public Player* P1 => (Player*)F.GetEntity(new EntityRef { Index = Player.TypeId * Frame.Capacity, Version = 1 });
    public FlammablePoint* Flame => (FlammablePoint*)F.GetEntity(new EntityRef { Index = FlammablePoint.TypeId * Frame.Capacity, Version = 1 });
    public BodyPart* Hand(bool left) => F.GetBodyPart(left ? P1->Fields.LeftHand : P1->Fields.RightHand);

    public Pump* Pump
    {
        get
        {
            var pumps = F.GetAllPumps();
            pumps.Next();
            return pumps.Current;
        }
    }

    public PumpNozzle* Nozzle(bool input) => F.GetPumpNozzle(input ? Pump->Fields.InputNozzle : Pump->Fields.OutputNozzle);

    public void Step(byte[] data, byte[] rpc = null, int ticks = 1)
    {
        for (int i = 0; i < ticks; i++)
        {
            Tick++;
            Container.provider.InjectInput(new DeterministicTickInput { Tick = Tick, PlayerIndex = 0, Data = data, Rpc = rpc }, true);
            Container.provider.InjectInput(new DeterministicTickInput { Tick = Tick, PlayerIndex = 1 }, true);
            Container.Service();
            Events.AddRange(F.Events);
        }
    }

    public static double D(FP value) => value.RawValue / 65536.0;

    /// <summary>An offset from the player, packed as PlayerSystem unpacks it.</summary>
    public static uint Pos(double x, double y, double z) =>
        (uint)((x + 4) * 128) << 20 | (uint)((y + 4) * 128) << 10 | (uint)((z + 4) * 128);

    public static byte[] Input(uint left, uint right = 0, int buttons = 0, int velocityY = 0)
    {
        var data = new byte[49];
        foreach (var (offset, value) in new[] { (0, Pos(0, 1.5, 0)), (4, Identity), (8, left), (12, Identity), (16, right), (20, Identity) })
        {
            BitConverter.GetBytes(value).CopyTo(data, offset);
        }

        data[24] = (byte)buttons;
        BitConverter.GetBytes(velocityY << 16).CopyTo(data, 29);
        BitConverter.GetBytes(velocityY << 16).CopyTo(data, 41);
        return data;
    }

    public static byte[] Grab(bool left) => new byte[] { 1, (byte)(left ? 1 : 0) };

    public static byte[] Throw(bool left, int velocityY)
    {
        var rpc = new byte[14];
        rpc[0] = 2;
        rpc[1] = (byte)(left ? 1 : 0);
        BitConverter.GetBytes(velocityY << 16).CopyTo(rpc, 6);
        return rpc;
    }
}
