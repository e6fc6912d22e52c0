// Stand-in for the engine's runtime, written from what src/ calls, with a small physics step.
using System;
using System.Text;
using Newtonsoft.Json;
using Photon.Deterministic;
using Quantum.Physics3D;

namespace Quantum;

public abstract class SystemBase
{
    public virtual void OnInit(Frame f)
    {
    }

    public abstract void Update(Frame f);
}

/// <summary>Moves dynamic bodies and reports ground hits and overlapping pairs.</summary>
public unsafe class PhysicsSystemBase : SystemBase
{
    public override void Update(Frame f)
    {
        // This stub steps only gravity, accumulated force and a ground plane, and it skips
        // kinematic bodies. Layers, triggers and body shapes play no part in the motion, unlike in
        // the engine's physics.
        var gravity = f.RuntimeConfig.SimulationConfig.Instance.Physics.Gravity;
        using var bodies = f.GetAllDynamicBody3Ds();
        for (int i = 0; i < bodies.Count; i++)
        {
            var body = bodies[i].DynamicBody3D;
            if (!body->IsDynamic)
            {
                continue;
            }

            var transform = Entity.GetTransform3D(bodies[i].Entity);
            body->Velocity = body->Velocity + (body->Force * (FP._1 / body->Mass) + gravity) * f.DeltaTime;
            body->Force = default;
            transform->Position = transform->Position + body->Velocity * f.DeltaTime;
            // The ground here is a fixed plane at Y 0, not a collider from the map. A body below
            // it is lifted back to 0, stopped, and reported as a static hit at its new position.
            if (transform->Position.Y < 0)
            {
                transform->Position.Y = 0;
                body->Velocity = default;
                f.OnCollision(bodies[i].Entity, new StaticCollisionInfo { ContactPoint3D = transform->Position });
            }
        }

        // Overlaps are tested as spheres of each shape's BoundingRadius, rather than against the
        // shapes themselves. Every pair is tested, including kinematic bodies and triggers.
        for (int i = 0; i < bodies.Count; i++)
        {
            for (int j = i + 1; j < bodies.Count; j++)
            {
                var a = Entity.GetTransform3D(bodies[i].Entity)->Position;
                var b = Entity.GetTransform3D(bodies[j].Entity)->Position;
                var reach = bodies[i].DynamicBody3D->GetShape().BoundingRadius + bodies[j].DynamicBody3D->GetShape().BoundingRadius;
                if (FPVector3.DistanceSquared(a, b) < reach * reach)
                {
                    f.OnCollision(bodies[i].Entity, bodies[j].Entity, new DynamicCollisionInfo());
                }
            }
        }
    }
}

public class NavMeshAgentSystem : SystemBase
{
    /// <summary>
    /// Empty in this stub, so no navmesh agent is ever moved.
    /// </summary>
    public override void Update(Frame f)
    {
    }
}

public class AnimatorUpdater
{
    /// <summary>
    /// Empty in this stub, so no animator state advances.
    /// </summary>
    public void Update(FP deltaTime)
    {
    }
}

public static class Log
{
    public static void InitForConsole()
    {
    }

    public static void Write(string message) => Console.WriteLine(message);
    public static void Error(string format, params object[] args) => Console.Error.WriteLine(format, args);
}

public static class Profiler
{
    public static void Start(string name)
    {
    }

    public static void End()
    {
    }
}

public static class Assert
{
    public static void Check(bool condition)
    {
        if (!condition)
        {
            throw new InvalidOperationException("Assertion failed");
        }
    }
}

public abstract class AssetObject
{
    [JsonIgnore] public long Id { get; internal set; }
}

/// <summary>The asset database: an asset's id is its index, and 0 is null.</summary>
public static class DB
{
    static AssetObject[] _assets = Array.Empty<AssetObject>();

    public static void Init(AssetObject[] assets)
    {
        _assets = assets;
        for (int i = 0; i < assets.Length; i++)
        {
            if (assets[i] != null)
            {
                assets[i].Id = i;
            }
        }
    }

    public static AssetObject Find(long id) => id > 0 && id < _assets.Length ? _assets[id] : null;
}

public struct AssetRef<T> where T : AssetObject
{
    public long Id;

    [JsonIgnore] public T Instance => (T)DB.Find(Id);

    public static implicit operator T(AssetRef<T> assetRef) => assetRef.Instance;
}

public static class ArrayExtensions
{
    public static T[] AddAtStart<T>(this T[] array, T item)
    {
        var result = new T[array.Length + 1];
        result[0] = item;
        array.CopyTo(result, 1);
        return result;
    }
}

public struct Layer
{
}

/// <summary>The stand-in's physics lets every layer meet every other.</summary>
public static class Layers
{
    public static void Init(Layer[] layers, int[] matrix)
    {
    }
}

public class SimulationConfig : AssetObject
{
    public PhysicsSettings Physics = new PhysicsSettings();

    public class PhysicsSettings
    {
        public Layer[] Layers;
        public int[] LayerMatrix;
        public FPVector3 Gravity;
    }
}

public class Map : AssetObject
{
    public AssetRef<AssetObject> UserAsset;
}

public partial class RuntimeConfig
{
    public int Seed;
    public AssetRef<Map> Map;
    public AssetRef<SimulationConfig> SimulationConfig;

    public static byte[] ToByteArray(RuntimeConfig config) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(config));
    public static RuntimeConfig FromByteArray(byte[] data) => JsonConvert.DeserializeObject<RuntimeConfig>(Encoding.UTF8.GetString(data));
}

public struct EntityRef
{
    public int Index;
    public int Version;

    public static readonly EntityRef None = default;

    public static bool operator ==(EntityRef a, EntityRef b) => a.Index == b.Index && a.Version == b.Version;
    public static bool operator !=(EntityRef a, EntityRef b) => !(a == b);
    public override bool Equals(object obj) => obj is EntityRef other && this == other;
    public override int GetHashCode() => HashCode.Combine(Index, Version);
    public override string ToString() => $"Entity {Index}:{Version}";
}

public struct PlayerRef
{
    int _index;

    public static explicit operator PlayerRef(int index) => new PlayerRef { _index = index };
    public static implicit operator int(PlayerRef player) => player._index;
    public override string ToString() => _index.ToString();
}

public struct Transform3D
{
    public FPVector3 Position;
    public FPQuaternion Rotation;
}

/// <summary>The prefab that shows an entity, kept in the frame as a hash of its name.</summary>
public struct Prefab
{
    int _id;

    public string Current
    {
        set
        {
            _id = 0;
            foreach (var c in value)
            {
                _id = (_id ^ c) * 16777619;
            }
        }
    }
}

public struct DynamicShape3D
{
    public FP Radius;
    public FPVector3 Extents;

    public static DynamicShape3D CreateSphere(FP radius) => new DynamicShape3D { Radius = radius };
    public static DynamicShape3D CreateBox(FPVector3 extents) => new DynamicShape3D { Extents = extents };

    public FP BoundingRadius => Radius > 0 ? Radius : Extents.Magnitude;
}

public struct DynamicBody3D
{
    DynamicShape3D _shape;
    public bool IsDynamic;
    public bool IsTrigger;
    public FP Mass;
    public FPVector3 Velocity;
    public FPVector3 Force;

    public void InitKinematic(DynamicShape3D shape, object material)
    {
        _shape = shape;
        IsDynamic = false;
        Velocity = default;
        Force = default;
    }

    public void InitDynamic(DynamicShape3D shape, FP mass)
    {
        _shape = shape;
        Mass = mass;
        IsDynamic = true;
        Force = default;
    }

    public void AddForce(FPVector3 force) => Force = Force + force;
    public DynamicShape3D GetShape() => _shape;
}

/// <summary>A button's state this tick against the tick before.</summary>
public struct Button
{
    bool _isDown;
    bool _wasDown;

    public bool WasPressed => _isDown && !_wasDown;
    public bool WasReleased => !_isDown && _wasDown;

    public void Update(bool isDown)
    {
        _wasDown = _isDown;
        _isDown = isDown;
    }
}

/// <summary>A seeded xorshift generator whose state lives in the frame.</summary>
public struct RNGSession
{
    ulong _state;

    public RNGSession(int seed) => _state = (ulong)seed * 0x9E3779B97F4A7C15UL + 1;

    public FP Next(FP min, FP max)
    {
        _state ^= _state << 13;
        _state ^= _state >> 7;
        _state ^= _state << 17;
        return min + (max - min) * FP.FromRaw((long)(_state & 0xFFFF));
    }
}
