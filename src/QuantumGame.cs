using System;
using Photon.Deterministic;
using Quantum;
using Quantum.Commands;

/// <summary>Builds the frame and its systems, then runs them one tick a call on the decoded input.</summary>
public class QuantumGame : IDeterministicGame
{
    public readonly QuantumGameCallbacks Callbacks;
    public Frame Frame { get; private set; }

    /// <summary>When set, each tick's checksum is recorded into it, or verified against it.</summary>
    public ChecksumFile ChecksumFile;
    public bool VerifyChecksums;

    public QuantumGame(QuantumGameCallbacks callbacks) => Callbacks = callbacks;

    public void OnGameStart(DeterministicSession session)
    {
        var runtimeConfig = RuntimeConfig.FromByteArray(session.RuntimeConfig);
        Frame = new Frame(runtimeConfig, session.SessionConfig);
        Frame.Systems = SystemSetup.CreateSystems(runtimeConfig, runtimeConfig.SimulationConfig.Instance);
        foreach (var system in Frame.Systems)
        {
            system.OnInit(Frame);
        }

        Callbacks.OnEvents(0, Frame.Events);
    }

    public unsafe void OnSimulate(int tick, DeterministicTickInput[] inputs)
    {
        Frame.Events.Clear();
        for (int i = 0; i < inputs.Length; i++)
        {
            ReadInput(Frame.GetPlayerInput((PlayerRef)i), inputs[i].Data);
            Frame.SetPlayerCommand(i, ReadCommand(inputs[i].Rpc));
        }

        foreach (var system in Frame.Systems)
        {
            system.Update(Frame);
        }

        Callbacks.OnEvents(tick, Frame.Events);
        if (VerifyChecksums)
        {
            ChecksumFile.VerifyChecksum(this, tick, Frame.CalculateChecksum());
        }
        else
        {
            ChecksumFile?.RecordChecksum(this, tick, Frame.CalculateChecksum());
        }
    }

    public void OnDestroy() => Frame?.Dispose();

    static int Int(byte[] data, int offset) => BitConverter.ToInt32(data, offset);
    static FPVector3 Vector(byte[] data, int offset) =>
        new FPVector3(FP.FromRaw(Int(data, offset)), FP.FromRaw(Int(data, offset + 4)), FP.FromRaw(Int(data, offset + 8)));

    /// <summary>Decodes the input as README lays it out; missing trailing bytes read as zero.</summary>
    static unsafe void ReadInput(Input* input, byte[] data)
    {
        var bytes = new byte[49];
        Array.Copy(data ?? bytes, bytes, Math.Min(data?.Length ?? 0, bytes.Length));
        // HeadPos to RightHandRot: six uint fields in a row.
        for (int i = 0; i < 6; i++)
        {
            (&input->HeadPos)[i] = (uint)Int(bytes, i * 4);
        }

        input->LeftButton.Update((bytes[24] & 1) != 0);
        input->RightButton.Update((bytes[24] & 2) != 0);
        input->LeftVelocity = Vector(bytes, 25);
        input->RightVelocity = Vector(bytes, 37);
    }

    /// <summary>Decodes a command as README lays it out.</summary>
    static DeterministicCommand ReadCommand(byte[] rpc) => rpc?.Length > 1 ? rpc[0] switch
    {
        1 => new GrabCommand { LeftHand = rpc[1] == 1 },
        2 => new ThrowCommand { LeftHand = rpc[1] == 1, Velocity = Vector(rpc, 2) },
        _ => null
    } : null;
}

namespace Quantum
{
    /// <summary>Prints each event the simulation raises, with its tick.</summary>
    public class QuantumGameCallbacks
    {
        public void OnEvents(int tick, FrameEvents events)
        {
            foreach (var e in events)
            {
                Log.Write($"[{tick}] {e}");
            }
        }
    }
}

namespace Quantum.Commands
{
    public class GrabCommand : DeterministicCommand
    {
        public bool LeftHand;
    }

    public class ThrowCommand : DeterministicCommand
    {
        public bool LeftHand;
        public FPVector3 Velocity;
    }
}
