/*
 * Moves fluid between pump nozzles and sockets, maps a pump handle's height to a 0..1 value and
 * back, and reads parent and holder state. TakeFluid and PutFluid reach the socket through the
 * nozzle's AttachedSocket, so a nozzle with none draws air on take and sprays on put. On a put
 * whose fluid type differs from the socket's, the nozzle is detached and the fluid type goes to
 * the DetachNozzle signal. GetHandleValue and GetVisualHandlePosition share the PumpSpec's min and
 * max heights; the second reads the stored LastHandleValue, not the live handle.
 */
namespace Quantum.Core
{
    using Photon.Deterministic;

    public static unsafe class PumpNozzleExtensions
    {
        /// <summary>From the attached socket, at most what it holds; with no socket, air.</summary>
        public static (FluidType FluidType, FP Amount) TakeFluid(this EntityRefPumpNozzle nozzle, Frame f, FP amount)
        {
            // GetSocket gives null for None, for a destroyed socket or for a ref of another type,
            // and each of these takes the air branch below.
            var socket = f.GetSocket(f.GetPumpNozzle(nozzle)->Fields.AttachedSocket);
            if (socket == null)
            {
                // With no socket the whole requested amount comes back as air and nothing is drawn
                // down.
                return (FluidType.Air, amount);
            }

            // Clamped to what the socket holds: asking 5 from a socket holding 3 takes 3 and
            // leaves 0, so the stored amount never goes below zero.
            var taken = FPMath.Min(amount, socket->Fields.FluidAmount);
            socket->Fields.FluidAmount -= taken;
            return (socket->Fields.FluidType, taken);
        }

        /// <summary>Into the attached socket when the type matches, else it spills; with no socket it sprays.</summary>
        public static void PutFluid(this EntityRefPumpNozzle nozzle, Frame f, FluidType fluidType, FP amount, FP velocity)
        {
            var pumpNozzle = f.GetPumpNozzle(nozzle);
            var socket = f.GetSocket(pumpNozzle->Fields.AttachedSocket);
            if (socket == null)
            {
                f.Signals.Raise<ISignalOnNozzleSprayFluid>(s => s.OnNozzleSprayFluid(f, pumpNozzle, fluidType, amount, velocity));
            }
            else if (socket->Fields.FluidType == fluidType)
            {
                // A matching socket takes the whole amount; nothing here caps it.
                socket->Fields.FluidAmount += amount;
            }
            else
            {
                // On a type mismatch the amount is not added to the socket; the nozzle is detached
                // and the put fluid type reaches handlers as the spilled type.
                GrabSystem.DetachNozzle(f, pumpNozzle);
                f.Signals.Raise<ISignalDetachNozzle>(s => s.DetachNozzle(f, pumpNozzle, fluidType));
            }
        }
    }
}

namespace Quantum
{
    using Photon.Deterministic;

    public unsafe partial struct Pump
    {
        /// <summary>The handle's height above the pump, from HandleMinHeight..HandleMaxHeight to 0..1.</summary>
        public FP GetHandleValue(Frame f)
        {
            var spec = f.RuntimeConfig.PumpSpec.Instance;
            // Height is measured along world Y, from the pump's own position to the handle.
            var height = f.GetPumpHandle(Fields.PumpHandle)->Transform3D.Position.Y - Transform3D.Position.Y;
            // With min 0.2, max 1.0 and height 0.6, (0.6 - 0.2) / 0.8 gives 0.5; heights below 0.2
            // clamp to 0 and heights above 1.0 clamp to 1.
            return FPMath.Clamp01((height - spec.HandleMinHeight) / (spec.HandleMaxHeight - spec.HandleMinHeight));
        }

        /// <summary>
        /// Inverse of GetHandleValue applied to LastHandleValue: with the same spec a value of 0.5
        /// puts the handle 0.2 + 0.8 * 0.5 = 0.6 above the pump.
        /// </summary>
        public FPVector3 GetVisualHandlePosition(Frame f)
        {
            var spec = f.RuntimeConfig.PumpSpec.Instance;
            return Transform3D.Position + FPVector3.Up * (spec.HandleMinHeight + (spec.HandleMaxHeight - spec.HandleMinHeight) * Fields.LastHandleValue);
        }
    }

    public unsafe partial struct Child3D
    {
        /// <summary>The parent's transform while the parent lives, else the entity's own.</summary>
        public Transform3D NextTransform3D(Frame f, Entity* entity)
        {
            // GetEntity gives null when Parent is None or names a destroyed entity, so such a
            // child keeps its own transform.
            var parent = f.GetEntity(Parent);
            // Dereferencing copies the parent's whole Transform3D, so the child takes its position
            // and rotation with no offset.
            return *Entity.GetTransform3D(parent != null ? parent : entity);
        }
    }

    public partial struct Grabbable
    {
        /// <summary>
        /// Any Holder other than None counts as held, whether or not that holder is still alive.
        /// </summary>
        public bool IsHeld() => Holder != EntityRef.None;
    }
}
