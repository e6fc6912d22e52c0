// Stand-in for the engine's session, written from what src/ calls: it plays a replay tick by tick.
using System;

namespace Photon.Deterministic;

public enum DeterministicGameMode
{
    Replay
}

public enum DeterministicInputFlags
{
    None
}

public class DeterministicSessionConfig
{
    public int PlayerCount;
    public int UpdateFPS = 60;
}

public class DeterministicTickInput
{
    public int Tick;
    public int PlayerIndex;
    public byte[] Data;
    public byte[] Rpc;
    public DeterministicInputFlags Flags;
    public bool Sent;
}

public class DeterministicTickInputSet
{
    public int Tick;
    public DeterministicTickInput[] Inputs;
}

public abstract class DeterministicCommand
{
}

public interface IDeterministicReplayProvider
{
    bool HasAllInputForFrame(int frame, int playerCount);
    Tuple<byte[], DeterministicInputFlags> GetInputForFrame(int frame, int player);
    byte[] GetRPCDataForFrame(int frame, int player);
    void FrameIsDone(int frame);
}

public interface IDeterministicGame
{
    void OnGameStart(DeterministicSession session);
    void OnSimulate(int tick, DeterministicTickInput[] inputs);
    void OnDestroy();
}

public static class Native
{
    public enum NativeImpl
    {
        CSharp
    }

    public static NativeImpl Impl;
}

public class DeterministicSession
{
    public readonly byte[] RuntimeConfig;
    public readonly DeterministicSessionConfig SessionConfig;
    readonly IDeterministicGame _game;
    readonly IDeterministicReplayProvider _provider;
    int _tick;

    public DeterministicSession(DeterministicGameMode mode, byte[] runtimeConfig, DeterministicSessionConfig config,
        IDeterministicGame game, object communicator, IDeterministicReplayProvider replayProvider)
    {
        RuntimeConfig = runtimeConfig;
        SessionConfig = config;
        _game = game;
        _provider = replayProvider;
    }

    public void Join(string playerName, int playerCount, int firstPlayer) => _game.OnGameStart(this);

    /// <summary>Simulates the next tick once the provider has all its input.</summary>
    public void Update(double? deltaTime = null)
    {
        // deltaTime is ignored in this stub. Each call simulates at most the one tick after the
        // last, and none until the provider holds input from every player. The engine's session
        // instead advances ticks by elapsed time.
        var tick = _tick + 1;
        if (!_provider.HasAllInputForFrame(tick, SessionConfig.PlayerCount))
        {
            return;
        }

        var inputs = new DeterministicTickInput[SessionConfig.PlayerCount];
        for (int i = 0; i < inputs.Length; i++)
        {
            var input = _provider.GetInputForFrame(tick, i);
            inputs[i] = new DeterministicTickInput
            {
                Tick = tick, PlayerIndex = i, Data = input.Item1, Flags = input.Item2,
                Rpc = _provider.GetRPCDataForFrame(tick, i)
            };
        }

        _game.OnSimulate(tick, inputs);
        _tick = tick;
        _provider.FrameIsDone(tick);
    }

    public void Destroy() => _game.OnDestroy();
}
