/*
 * Asset types that configure a match: rule tuning, pump and socket specs, the map's level layout,
 * and the runtime config references that reach them.
 */
using Newtonsoft.Json;
using Photon.Deterministic;

namespace Quantum
{
    /// <summary>
    /// Air is 0, so zeroed fluid fields in a newly created socket or globule read as air.
    /// </summary>
    public enum FluidType
    {
        Air,
        Water
    }

    public class RulesSpec : AssetObject
    {
        public FP MinCarInterval, MaxCarInterval, CarMaxSpeed, CarAcceleration, CarTurnSpeed;
        public FPVector3 NozzleBoxColliderExtents, InteractiveButtonTriggerExtents;
        public string InteractiveButtonPrefabName, FluidGlobulePrefabName;
        /// <summary>
        /// GrabDistance and SocketAttachDistance are reach radii that the grab and socket code
        /// square before comparing against squared distances.
        /// </summary>
        public FP ButtonCooldown, GrabDistance, SocketAttachDistance, DetachNozzleForce;
        public FP FluidGlobuleVelocity, FluidGlobuleColliderSize;
    }

    public class PumpSpec : AssetObject
    {
        public string PrefabName;
        public FP HandleMinHeight, HandleMaxHeight;
    }

    public class SocketSpec : AssetObject
    {
        public FluidType FluidType;
        public FP FluidAmount;
    }

    /// <summary>The map's user asset: where everything in the level starts.</summary>
    public class LevelData : AssetObject
    {
        /// <summary>
        /// A new car spawns at CarPath[0], taking that node's position and rotation.
        /// </summary>
        public CarPathNode[] CarPath;
        public FPVector3 Player1SpawnPoint, Player1SpawnDirection, Player2SpawnPoint, Player2SpawnDirection;
        public SocketSpawnPosition[] SocketSpawnPositions;
        public ButtonSpawnPosition[] ButtonSpawnPositions;
        public FPVector3[] PumpPositions, FlammablePointPositions;

        public struct CarPathNode
        {
            public FPVector3 Position;
            public FPQuaternion Rotation;
            public bool IsRepairStop;
        }

        public struct SocketSpawnPosition
        {
            public FPVector3 SpawnPosition, SpawnDirection;
            /// <summary>
            /// Each spawn position names its own socket spec, so sockets can start with different
            /// fluids and amounts.
            /// </summary>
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

        /// <summary>
        /// Casts the map's user asset, which throws InvalidCastException for any other asset type;
        /// JsonIgnore keeps this derived value out of serialized config.
        /// </summary>
        [JsonIgnore] public LevelData LevelData => (LevelData)Map.Instance.UserAsset.Instance;
    }
}
