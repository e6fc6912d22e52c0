using System;
using Newtonsoft.Json;
using Photon.Deterministic;

namespace Quantum
{
    public enum FluidType
    {
        Air,
        Water
    }

    public class RulesSpec : AssetObject
    {
        public FP MinCarInterval;
        public FP MaxCarInterval;
        public FP CarMaxSpeed;
        public FP CarAcceleration;
        public FP CarTurnSpeed;
        public FPVector3 NozzleBoxColliderExtents;
        public FPVector3 InteractiveButtonTriggerExtents;
        public string InteractiveButtonPrefabName;
        public FP ButtonCooldown;
        public FP GrabDistance;
        public FP SocketAttachDistance;
        public FP DetachNozzleForce;
        public FP FluidGlobuleVelocity;
        public FP FluidGlobuleColliderSize;
        public string FluidGlobulePrefabName;
    }

    public class PumpSpec : AssetObject
    {
        public string PrefabName;
        public FP HandleMinHeight;
        public FP HandleMaxHeight;
    }

    public class SocketSpec : AssetObject
    {
        public FluidType FluidType;
        public FP FluidAmount;
    }

    /// <summary>The map's user asset: where everything in the level starts.</summary>
    public class LevelData : AssetObject
    {
        public CarPathNode[] CarPath;
        public FPVector3 Player1SpawnPoint;
        public FPVector3 Player1SpawnDirection;
        public FPVector3 Player2SpawnPoint;
        public FPVector3 Player2SpawnDirection;
        public SocketSpawnPosition[] SocketSpawnPositions;
        public ButtonSpawnPosition[] ButtonSpawnPositions;
        public FPVector3[] PumpPositions;
        public FPVector3[] FlammablePointPositions;

        public struct CarPathNode
        {
            public FPVector3 Position;
            public FPQuaternion Rotation;
            public bool IsRepairStop;
        }

        public struct SocketSpawnPosition
        {
            public FPVector3 SpawnPosition;
            public FPVector3 SpawnDirection;
            public AssetRef<SocketSpec> SocketSpec;
        }

        public struct ButtonSpawnPosition
        {
            public FPVector3 SpawnPosition;
            public FPQuaternion SpawnRotation;
        }
    }

    public partial class RuntimeConfig
    {
        public AssetRef<RulesSpec> RulesSpec;
        public AssetRef<PumpSpec> PumpSpec;

        [JsonIgnore] public LevelData LevelData => (LevelData)Map.Instance.UserAsset.Instance;
    }
}
