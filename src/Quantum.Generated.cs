/*
 * Keeps the whole simulation state in one zeroed native block: a Global struct, per-player inputs,
 * one live flag per entity slot, and a pool of 256 slots for each of the ten entity types. Every
 * entity struct begins with an EntityRef and a Transform3D, so it can be read through the Entity
 * header. An EntityRef's Index packs type times Capacity plus slot, and its Version separates the
 * current occupant of a slot from earlier ones. Frame's typed Create, Get and iterator methods
 * wrap these primitives, GetComponents reaches shared components by overlaying the BodyEntity
 * layout, and signals go to every system implementing them, in the order of Frame.Systems.
 */
global using EntityRefCar = Quantum.EntityRef<Quantum.Car>;
global using EntityRefPlayer = Quantum.EntityRef<Quantum.Player>;
global using EntityRefBodyPart = Quantum.EntityRef<Quantum.BodyPart>;
global using EntityRefPumpHandle = Quantum.EntityRef<Quantum.PumpHandle>;
global using EntityRefPumpNozzle = Quantum.EntityRef<Quantum.PumpNozzle>;
global using EntityRefSocket = Quantum.EntityRef<Quantum.Socket>;
global using PlayerIterator = Quantum.EntityIterator<Quantum.Player>;
global using PumpIterator = Quantum.EntityIterator<Quantum.Pump>;
global using InteractiveButtonIterator = Quantum.EntityIterator<Quantum.InteractiveButton>;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using Quantum.Physics3D;

// The game's state, written as the engine's code generator writes it from the game's declarations.
namespace Quantum
{
    /// <summary>The header that every entity starts with.</summary>
    public unsafe struct Entity
    {
        public EntityRef EntityRef;
        /// <summary>
        /// Reached only through GetTransform3D, which needs every entity struct to place its
        /// Transform3D right after its EntityRef.
        /// </summary>
        Transform3D _transform3D;

        /// <summary>
        /// Points into the entity itself, so writes through this pointer change the stored
        /// transform.
        /// </summary>
        public static Transform3D* GetTransform3D(Entity* entity) => &entity->_transform3D;
    }

    public struct EntityRef<T> where T : unmanaged
    {
        public EntityRef Ref;

        /// <summary>
        /// The default has Version 0, which GetEntity treats as no entity.
        /// </summary>
        public static readonly EntityRef<T> None = default;

        /// <summary>
        /// The conversions pass the plain ref through unchecked; only Frame's typed getters check
        /// that the type part matches.
        /// </summary>
        public static implicit operator EntityRef<T>(EntityRef entity) => new EntityRef<T> { Ref = entity };
        public static implicit operator EntityRef(EntityRef<T> entity) => entity.Ref;
        public static bool operator ==(EntityRef<T> a, EntityRef<T> b) => a.Ref == b.Ref;
        public static bool operator !=(EntityRef<T> a, EntityRef<T> b) => a.Ref != b.Ref;
        public override bool Equals(object obj) => obj is EntityRef<T> other && Ref == other.Ref;
        public override int GetHashCode() => Ref.GetHashCode();
        public override string ToString() => Ref.ToString();
    }

    public struct Car
    {
        /// <summary>
        /// TypeId indexes Sizes, the pool offsets and the alive flags, and is the type part of
        /// every EntityRef Index for this type.
        /// </summary>
        public const int TypeId = 0;
        public EntityRef EntityRef;
        public Transform3D Transform3D;
        public CarFields Fields;

        public struct CarFields
        {
            public int PathIndex;
            public bool IsExiting;
            public FP Speed;
        }
    }

    public struct Player
    {
        public const int TypeId = 1;
        public EntityRef EntityRef;
        public Transform3D Transform3D;
        public PlayerFields Fields;

        public struct PlayerFields
        {
            public PlayerRef Owner;
            public EntityRefBodyPart Head, LeftHand, RightHand;
        }
    }

    public struct BodyPart
    {
        public const int TypeId = 2;
        public EntityRef EntityRef;
        public Transform3D Transform3D;
    }

    public partial struct Pump
    {
        public const int TypeId = 3;
        public EntityRef EntityRef;
        public Transform3D Transform3D;
        public Prefab Prefab;
        public PumpFields Fields;

        public struct PumpFields
        {
            public EntityRefPumpHandle PumpHandle;
            public EntityRefPumpNozzle InputNozzle, OutputNozzle;
            /// <summary>
            /// GetVisualHandlePosition places the handle from this stored value.
            /// </summary>
            public FP LastHandleValue;
        }
    }

    public struct PumpHandle
    {
        public const int TypeId = 4;
        public EntityRef EntityRef;
        public Transform3D Transform3D;
        public DynamicBody3D DynamicBody3D;
        public Grabbable Grabbable;
        public Child3D Child3D;
    }

    public struct PumpNozzle
    {
        public const int TypeId = 5;
        public EntityRef EntityRef;
        public Transform3D Transform3D;
        public DynamicBody3D DynamicBody3D;
        public Grabbable Grabbable;
        public Child3D Child3D;
        public Prefab Prefab;
        public PumpNozzleFields Fields;

        public struct PumpNozzleFields
        {
            /// <summary>
            /// HoveredSocket is the candidate while the nozzle is held; once AttachedSocket is set,
            /// UpdateSockets skips the nozzle.
            /// </summary>
            public EntityRefSocket HoveredSocket, AttachedSocket;
        }
    }

    public struct Socket
    {
        public const int TypeId = 6;
        public EntityRef EntityRef;
        public Transform3D Transform3D;
        public FluidFields Fields;
    }

    /// <summary>
    /// Shared by sockets and fluid globules.
    /// </summary>
    public struct FluidFields
    {
        public FluidType FluidType;
        public FP FluidAmount;
    }

    public struct InteractiveButton
    {
        public const int TypeId = 7;
        public EntityRef EntityRef;
        public Transform3D Transform3D;
        public DynamicBody3D DynamicBody3D;
        public Prefab Prefab;
        public InteractiveButtonFields Fields;

        public struct InteractiveButtonFields
        {
            /// <summary>
            /// A press works only while this is at or below zero, and each press sets it to
            /// ButtonCooldown.
            /// </summary>
            public FP Cooldown;
        }
    }

    public struct FluidGlobule
    {
        public const int TypeId = 8;
        public EntityRef EntityRef;
        public Transform3D Transform3D;
        public DynamicBody3D DynamicBody3D;
        public Prefab Prefab;
        public FluidFields Fields;
    }

    public struct FlammablePoint
    {
        public const int TypeId = 9;
        public EntityRef EntityRef;
        public Transform3D Transform3D;
        public DynamicBody3D DynamicBody3D;
        public FlammablePointFields Fields;

        public struct FlammablePointFields
        {
            public FP FireAmount;
        }
    }

    public partial struct Child3D
    {
        /// <summary>
        /// When this is None or names a dead entity, the child keeps its own transform.
        /// </summary>
        public EntityRef Parent;
    }

    public partial struct Grabbable
    {
        /// <summary>
        /// Any value other than None marks the item as held.
        /// </summary>
        public EntityRef Holder;
    }

    public unsafe struct Global
    {
        /// <summary>
        /// The RulesSpec property resolves this ref to its asset on every read, and the setter
        /// copies only the Id.
        /// </summary>
        AssetRef<RulesSpec> _rulesSpec;
        public FP TimeUntilNextCar;
        public EntityRefCar CurrentCar;
        /// <summary>
        /// Stored inside the state block, so the checksum covers it and Frame.RNG points straight
        /// at it.
        /// </summary>
        public RNGSession RngSession;

        public RulesSpec RulesSpec
        {
            get => _rulesSpec.Instance;
            set => _rulesSpec.Id = value.Id;
        }
    }

    public struct Input
    {
        public uint HeadPos, HeadRot, LeftHandPos, LeftHandRot, RightHandPos, RightHandRot;
        public Button LeftButton, RightButton;
        public FPVector3 LeftVelocity, RightVelocity;
    }

    /// <summary>How entities with a body start; grabbable ones go on with Grabbable and Child3D.</summary>
    struct BodyEntity
    {
        /// <summary>
        /// Matches the leading fields of PumpHandle and PumpNozzle exactly, and of
        /// InteractiveButton, FluidGlobule and FlammablePoint up to DynamicBody3D, which is what
        /// lets GetComponents cast any of them to this struct.
        /// </summary>
        public Entity Entity;
        public DynamicBody3D DynamicBody3D;
        public Grabbable Grabbable;
        public Child3D Child3D;
    }

    /// <summary>An entity's shared components, null where it lacks one.</summary>
    public unsafe struct EntityComponents
    {
        public Entity* Entity;
        public DynamicBody3D* DynamicBody3D;
        public Grabbable* Grabbable;
        public Child3D* Child3D;
    }

    /// <summary>
    /// A list that can sit in a using declaration; Dispose does nothing.
    /// </summary>
    public class ComponentIterator : List<EntityComponents>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>Walks the live entities of one type.</summary>
    public unsafe struct EntityIterator<T> where T : unmanaged
    {
        readonly Frame _frame;
        readonly int _type;
        /// <summary>
        /// Starts at -1 so the first Next checks slot 0.
        /// </summary>
        int _slot;

        internal EntityIterator(Frame frame, int type)
        {
            _frame = frame;
            _type = type;
            _slot = -1;
        }

        /// <summary>
        /// Valid only after Next has returned true; before that, or past the end, the slot index is
        /// out of range.
        /// </summary>
        public T* Current => (T*)_frame.Slot(_type, _slot);

        public bool Next()
        {
            // Skips dead slots; a pool with no live entity runs straight to Capacity and Next
            // returns false.
            while (++_slot < Frame.Capacity && !_frame.IsAlive(_type, _slot))
            {
            }

            return _slot < Frame.Capacity;
        }
    }

    public unsafe partial class Frame : IDisposable
    {
        /// <summary>
        /// Slots per entity type, and the divisor that splits an EntityRef Index into type and
        /// slot.
        /// </summary>
        public const int Capacity = 256;
        /// <summary>
        /// Input slots are reserved for this many players whatever PlayerCount is.
        /// </summary>
        const int MaxPlayers = 8;
        /// <summary>
        /// The order must match the TypeId constants, since a TypeId indexes this table.
        /// </summary>
        static readonly int[] Sizes =
        {
            sizeof(Car), sizeof(Player), sizeof(BodyPart), sizeof(Pump), sizeof(PumpHandle), sizeof(PumpNozzle),
            sizeof(Socket), sizeof(InteractiveButton), sizeof(FluidGlobule), sizeof(FlammablePoint)
        };

        // One block: the globals, the inputs, a live flag per slot, then the entity pools.
        readonly byte* _state;
        /// <summary>
        /// Total bytes of the block, padding included; the checksum loop runs over exactly this
        /// many.
        /// </summary>
        readonly int _stateSize;
        readonly int[] _poolOffsets = new int[Sizes.Length];
        readonly DeterministicCommand[] _commands = new DeterministicCommand[MaxPlayers];

        public readonly RuntimeConfig RuntimeConfig;
        public readonly int PlayerCount;
        public readonly FP DeltaTime;
        public readonly FrameEvents Events = new FrameEvents();
        public readonly FrameSignals Signals;
        public readonly AnimatorUpdater AnimatorUpdater = new AnimatorUpdater();
        public SystemBase[] Systems = Array.Empty<SystemBase>();

        public Frame(RuntimeConfig runtimeConfig, DeterministicSessionConfig sessionConfig)
        {
            RuntimeConfig = runtimeConfig;
            PlayerCount = sessionConfig.PlayerCount;
            // Length of one tick: at 60 updates per second it is 1/60.
            DeltaTime = FP._1 / sessionConfig.UpdateFPS;
            Signals = new FrameSignals(this);

            // Globals, MaxPlayers inputs, then Sizes.Length * Capacity one-byte alive flags come
            // before the pools.
            _stateSize = sizeof(Global) + MaxPlayers * sizeof(Input) + Sizes.Length * Capacity;
            for (int type = 0; type < Sizes.Length; type++)
            {
                // Each pool starts on an 8-byte boundary: 2563 rounds up to 2568, while 2568 stays
                // 2568.
                _stateSize = (_stateSize + 7) & ~7;
                _poolOffsets[type] = _stateSize;
                _stateSize += Sizes[type] * Capacity;
            }

            // Zeroed memory means every slot starts dead with Version 0 and every Global field
            // starts at its default.
            _state = (byte*)NativeMemory.AllocZeroed((nuint)_stateSize);
            // The random state is seeded from the runtime config and lives inside the block.
            Global->RngSession = new RNGSession(runtimeConfig.Seed);
        }

        public Global* Global => (Global*)_state;
        public RNGSession* RNG => &Global->RngSession;
        public Map Map => RuntimeConfig.Map.Instance;

        /// <summary>
        /// Inputs follow Global directly, one Input per player index.
        /// </summary>
        public Input* GetPlayerInput(PlayerRef player) => (Input*)(_state + sizeof(Global)) + player;
        public DeterministicCommand GetPlayerCommand(PlayerRef player) => _commands[player];
        internal void SetPlayerCommand(int player, DeterministicCommand command) => _commands[player] = command;

        /// <summary>
        /// One byte per slot, laid out type after type right after the inputs.
        /// </summary>
        byte* AliveFlag(int type, int slot) => _state + sizeof(Global) + MaxPlayers * sizeof(Input) + type * Capacity + slot;
        internal bool IsAlive(int type, int slot) => *AliveFlag(type, slot) != 0;
        /// <summary>
        /// Pool offset plus slot times the type's size; the pointer is returned whether or not the
        /// slot is alive.
        /// </summary>
        internal Entity* Slot(int type, int slot) => (Entity*)(_state + _poolOffsets[type] + slot * Sizes[type]);

        /// <summary>
        /// Takes the lowest dead slot of the type, so freed slots are reused first.
        /// </summary>
        Entity* Create(int type)
        {
            for (int slot = 0; slot < Capacity; slot++)
            {
                if (!IsAlive(type, slot))
                {
                    var entity = Slot(type, slot);
                    // The version is read before the clear and so survives it, which stops old
                    // refs to a reused slot from resolving: a fresh slot goes from 0 to 1, and a
                    // slot freed at 1 comes back as 2.
                    var version = entity->EntityRef.Version + 1;
                    NativeMemory.Clear(entity, (nuint)Sizes[type]);
                    // A Socket, type 6, in slot 3 gets Index 6 * 256 + 3 = 1539.
                    entity->EntityRef = new EntityRef { Index = type * Capacity + slot, Version = version };
                    // Clearing leaves an all-zero quaternion, so the rotation is set to identity
                    // here.
                    Entity.GetTransform3D(entity)->Rotation = FPQuaternion.Identity;
                    *AliveFlag(type, slot) = 1;
                    return entity;
                }
            }

            // Thrown only when all 256 slots of the type are live.
            throw new InvalidOperationException($"No free slot for entity type {type}");
        }

        /// <summary>The live entity that <paramref name="entityRef"/> names, or null.</summary>
        public Entity* GetEntity(EntityRef entityRef)
        {
            // Reverses the packing in Create: 1539 gives type 6, slot 3.
            int type = entityRef.Index / Capacity, slot = entityRef.Index % Capacity;
            if (entityRef.Version == 0 || !IsAlive(type, slot))
            {
                return null;
            }

            var entity = Slot(type, slot);
            // A live slot holding another version means the ref names an earlier occupant.
            return entity->EntityRef.Version == entityRef.Version ? entity : null;
        }

        /// <summary>
        /// A ref whose type part differs gives null rather than a pointer of the wrong type.
        /// </summary>
        T* Get<T>(EntityRef entityRef, int type) where T : unmanaged =>
            entityRef.Index / Capacity == type ? (T*)GetEntity(entityRef) : null;

        /// <summary>Frees the slot without clearing it; destroying a dead entity does nothing.</summary>
        public void DestroyEntity(Entity* entity)
        {
            // A dead or stale entity returns here without raising the destroy signal.
            if (GetEntity(entity->EntityRef) == null)
            {
                return;
            }

            *AliveFlag(entity->EntityRef.Index / Capacity, entity->EntityRef.Index % Capacity) = 0;
            // Raised after the flag is cleared, so GetEntity already treats the entity as dead
            // while its bytes can still be read.
            Signals.Raise<ISignalOnEntityDestroy>(s => s.OnEntityDestroy(this, entity));
        }

        /// <summary>
        /// Each typed wrapper casts a slot from Create, while each typed Get rejects refs of other
        /// types through Get&lt;T&gt;.
        /// </summary>
        public Car* CreateCar() => (Car*)Create(Car.TypeId);
        public Car* GetCar(EntityRefCar car) => Get<Car>(car, Car.TypeId);
        public void DestroyCar(Car* car) => DestroyEntity((Entity*)car);
        public EntityIterator<Car> GetAllCars() => new EntityIterator<Car>(this, Car.TypeId);

        public Player* CreatePlayer() => (Player*)Create(Player.TypeId);
        public PlayerIterator GetAllPlayers() => new PlayerIterator(this, Player.TypeId);

        public BodyPart* CreateBodyPart() => (BodyPart*)Create(BodyPart.TypeId);
        public BodyPart* GetBodyPart(EntityRefBodyPart bodyPart) => Get<BodyPart>(bodyPart, BodyPart.TypeId);

        public Pump* CreatePump() => (Pump*)Create(Pump.TypeId);
        public PumpIterator GetAllPumps() => new PumpIterator(this, Pump.TypeId);

        public PumpHandle* CreatePumpHandle() => (PumpHandle*)Create(PumpHandle.TypeId);
        public PumpHandle* GetPumpHandle(EntityRefPumpHandle handle) => Get<PumpHandle>(handle, PumpHandle.TypeId);

        public PumpNozzle* CreatePumpNozzle() => (PumpNozzle*)Create(PumpNozzle.TypeId);
        public PumpNozzle* GetPumpNozzle(EntityRefPumpNozzle nozzle) => Get<PumpNozzle>(nozzle, PumpNozzle.TypeId);
        public EntityIterator<PumpNozzle> GetAllPumpNozzles() => new EntityIterator<PumpNozzle>(this, PumpNozzle.TypeId);

        public Socket* CreateSocket() => (Socket*)Create(Socket.TypeId);
        public Socket* GetSocket(EntityRefSocket socket) => Get<Socket>(socket, Socket.TypeId);
        public EntityIterator<Socket> GetAllSockets() => new EntityIterator<Socket>(this, Socket.TypeId);

        public InteractiveButton* CreateInteractiveButton() => (InteractiveButton*)Create(InteractiveButton.TypeId);
        public InteractiveButtonIterator GetAllInteractiveButtons() => new InteractiveButtonIterator(this, InteractiveButton.TypeId);

        public FluidGlobule* CreateFluidGlobule() => (FluidGlobule*)Create(FluidGlobule.TypeId);
        public void DestroyFluidGlobule(FluidGlobule* globule) => DestroyEntity((Entity*)globule);

        public FlammablePoint* CreateFlammablePoint() => (FlammablePoint*)Create(FlammablePoint.TypeId);

        public EntityComponents GetComponents(Entity* entity)
        {
            var type = entity->EntityRef.Index / Capacity;
            var body = (BodyEntity*)entity;
            // Only pump handles and pump nozzles carry Grabbable and Child3D.
            var grabbable = type == PumpHandle.TypeId || type == PumpNozzle.TypeId;
            // DynamicBody3D is also given for TypeId 7 and up: buttons, fluid globules and
            // flammable points.
            return new EntityComponents
            {
                Entity = entity,
                DynamicBody3D = grabbable || type >= InteractiveButton.TypeId ? &body->DynamicBody3D : null,
                Grabbable = grabbable ? &body->Grabbable : null,
                Child3D = grabbable ? &body->Child3D : null
            };
        }

        /// <summary>
        /// Collects every live entity of every type, ordered by type and then slot, before the
        /// predicate filters the list.
        /// </summary>
        ComponentIterator GetAll(Func<EntityComponents, bool> has)
        {
            var result = new ComponentIterator();
            for (int type = 0; type < Sizes.Length; type++)
            {
                for (int slot = 0; slot < Capacity; slot++)
                {
                    if (IsAlive(type, slot))
                    {
                        result.Add(GetComponents(Slot(type, slot)));
                    }
                }
            }

            // Because filtering happens after collection, each call visits every slot of every
            // pool.
            result.RemoveAll(components => !has(components));
            return result;
        }

        public ComponentIterator GetAllChild3Ds() => GetAll(c => c.Child3D != null);
        public ComponentIterator GetAllGrabbables() => GetAll(c => c.Grabbable != null);
        public ComponentIterator GetAllDynamicBody3Ds() => GetAll(c => c.DynamicBody3D != null);

        /// <summary>Raises the typed collision signals for two live entities.</summary>
        public void OnCollision(Entity* a, Entity* b, DynamicCollisionInfo info)
        {
            // Puts the pair in a fixed order so the flammable point is a, whichever way round the
            // physics reported it.
            if (b->EntityRef.Index / Capacity == FlammablePoint.TypeId)
            {
                var swap = a;
                a = b;
                b = swap;
            }

            // Both must still be alive, so a globule destroyed earlier in the tick raises nothing.
            if (a->EntityRef.Index / Capacity == FlammablePoint.TypeId && b->EntityRef.Index / Capacity == FluidGlobule.TypeId &&
                GetEntity(a->EntityRef) != null && GetEntity(b->EntityRef) != null)
            {
                Signals.Raise<ISignalOnCollisionDynamicFlammablePointFluidGlobule>(s =>
                    s.OnCollisionDynamicFlammablePointFluidGlobule(this, (FlammablePoint*)a, (FluidGlobule*)b, info));
            }
        }

        public void OnCollision(Entity* entity, StaticCollisionInfo info)
        {
            // Only fluid globules get a static collision signal, and only while alive.
            if (GetEntity(entity->EntityRef) != null && entity->EntityRef.Index / Capacity == FluidGlobule.TypeId)
            {
                Signals.Raise<ISignalOnCollisionStaticFluidGlobule>(s => s.OnCollisionStaticFluidGlobule(this, (FluidGlobule*)entity, info));
            }
        }

        /// <summary>FNV-1a over the whole state block.</summary>
        public ulong CalculateChecksum()
        {
            // The 64-bit FNV offset basis; the multiplier below is the 64-bit FNV prime.
            var hash = 14695981039346656037UL;
            // Covers every byte of the block, dead slots' leftover data and padding included;
            // commands, events and other managed fields lie outside it.
            for (int i = 0; i < _stateSize; i++)
            {
                hash = (hash ^ _state[i]) * 1099511628211UL;
            }

            return hash;
        }

        public void Dispose() => NativeMemory.Free(_state);
    }

    public abstract record EventBase;
    public record EventPlayerCreated(EntityRefPlayer Player) : EventBase;
    public record EventAttachNozzle(EntityRef Nozzle, EntityRef Socket) : EventBase;
    public record EventDetachNozzle(EntityRef Nozzle) : EventBase;
    public record EventSpawnGlobuleSplat(FPVector3 Position, FluidType FluidType) : EventBase;

    /// <summary>The events raised during the current tick.</summary>
    public class FrameEvents : List<EventBase>
    {
        /// <summary>
        /// Each helper appends one event record, so the list keeps events in the order they were
        /// raised.
        /// </summary>
        public void PlayerCreated(EntityRefPlayer player) => Add(new EventPlayerCreated(player));
        public void AttachNozzle(EntityRef nozzle, EntityRef socket) => Add(new EventAttachNozzle(nozzle, socket));
        public void DetachNozzle(EntityRef nozzle) => Add(new EventDetachNozzle(nozzle));
        public void SpawnGlobuleSplat(FPVector3 position, FluidType fluidType) => Add(new EventSpawnGlobuleSplat(position, fluidType));
    }

    public unsafe interface ISignalOnEntityDestroy
    {
        void OnEntityDestroy(Frame f, Entity* entity);
    }

    public interface ISignalOnContainerGrabbed
    {
        void OnContainerGrabbed(Frame f, EntityRef hand, EntityComponents container);
    }

    public interface ISignalOnContainerReleased
    {
        void OnContainerReleased(Frame f, EntityComponents container, FPVector3 velocity);
    }

    public unsafe interface ISignalDetachNozzle
    {
        void DetachNozzle(Frame f, PumpNozzle* pumpNozzle, FluidType spilledFluidType);
    }

    public unsafe interface ISignalOnNozzleSprayFluid
    {
        void OnNozzleSprayFluid(Frame f, PumpNozzle* pumpNozzle, FluidType fluidType, FP amount, FP velocity);
    }

    public unsafe interface ISignalOnCollisionDynamicFlammablePointFluidGlobule
    {
        void OnCollisionDynamicFlammablePointFluidGlobule(Frame f, FlammablePoint* flammablePoint, FluidGlobule* fluid, DynamicCollisionInfo info);
    }

    public unsafe interface ISignalOnCollisionStaticFluidGlobule
    {
        void OnCollisionStaticFluidGlobule(Frame f, FluidGlobule* fluid, StaticCollisionInfo info);
    }

    public class FrameSignals
    {
        readonly Frame _f;

        public FrameSignals(Frame f) => _f = f;

        /// <summary>Raises a signal on every system that implements it, in system order.</summary>
        public void Raise<T>(Action<T> raise)
        {
            // An empty Systems array raises nothing, and each system implementing T receives the
            // signal once.
            foreach (var system in _f.Systems)
            {
                if (system is T signal)
                {
                    raise(signal);
                }
            }
        }
    }
}
