using System;
using Photon.Deterministic;
using Quantum;

/// <summary>
/// The game the session runs: builds the frame and the systems at start, then simulates one tick per
/// call on the players' decoded input and commands.
/// </summary>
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

        var checksum = Frame.CalculateChecksum();
        if (ChecksumFile != null && VerifyChecksums)
        {
            ChecksumFile.VerifyChecksum(this, tick, checksum);
        }
        else if (ChecksumFile != null)
        {
            ChecksumFile.RecordChecksum(this, tick, checksum);
        }
    }

    public void OnDestroy() => Frame?.Dispose();

    static int Int(byte[] data, int offset) => BitConverter.ToInt32(data, offset);
    static FPVector3 Vector(byte[] data, int offset) =>
        new FPVector3(FP.FromRaw(Int(data, offset)), FP.FromRaw(Int(data, offset + 4)), FP.FromRaw(Int(data, offset + 8)));

    /// <summary>
    /// Data: six uint32 (head, left hand and right hand, each position then rotation, packed as
    /// PlayerSystem unpacks them), a byte of buttons (bit 0 left, bit 1 right), then the left and right
    /// hand velocities as three int32 raw fixed-point values each. All little-endian; missing trailing
    /// bytes read as zero.
    /// </summary>
    static unsafe void ReadInput(Input* input, byte[] data)
    {
        var bytes = new byte[49];
        Array.Copy(data ?? bytes, bytes, Math.Min(data?.Length ?? 0, bytes.Length));
        input->HeadPos = (uint)Int(bytes, 0);
        input->HeadRot = (uint)Int(bytes, 4);
        input->LeftHandPos = (uint)Int(bytes, 8);
        input->LeftHandRot = (uint)Int(bytes, 12);
        input->RightHandPos = (uint)Int(bytes, 16);
        input->RightHandRot = (uint)Int(bytes, 20);
        input->LeftButton.Update((bytes[24] & 1) != 0);
        input->RightButton.Update((bytes[24] & 2) != 0);
        input->LeftVelocity = Vector(bytes, 25);
        input->RightVelocity = Vector(bytes, 37);
    }

    /// <summary>Rpc: a byte 1 (grab) or 2 (throw), a byte LeftHand (1 for the left), and for a throw the velocity as in the input.</summary>
    static DeterministicCommand ReadCommand(byte[] rpc)
    {
        if (rpc == null || rpc.Length < 2)
        {
            return null;
        }

        var leftHand = rpc[1] == 1;
        return rpc[0] switch
        {
            1 => new Quantum.Commands.GrabCommand { LeftHand = leftHand },
            2 => new Quantum.Commands.ThrowCommand { LeftHand = leftHand, Velocity = Vector(rpc, 2) },
            _ => null
        };
    }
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
