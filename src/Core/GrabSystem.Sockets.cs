/*
 * Creates fluid sockets from a spec and, on each UpdateSockets call, tracks which socket every
 * unattached pump nozzle would snap to. While a nozzle is held, its HoveredSocket is cleared and
 * recomputed from all sockets. Once the nozzle is no longer held, a remembered hovered socket is
 * passed to AttachNozzleToSocket.
 */
namespace Quantum.Core
{
    using Photon.Deterministic;

    public unsafe partial class GrabSystem
    {
        public void SpawnSocket(Frame f, FPVector3 position, FPVector3 direction, AssetRef<SocketSpec> spec)
        {
            var socket = f.CreateSocket();
            socket->Transform3D.Position = position;
            // The socket faces the given direction with world up; its fluid type and starting
            // amount come from the spec asset.
            socket->Transform3D.Rotation = FPQuaternion.LookRotation(direction, FPVector3.Up);
            socket->Fields.FluidType = spec.Instance.FluidType;
            socket->Fields.FluidAmount = spec.Instance.FluidAmount;
        }

        /// <summary>A held nozzle hovers the nearest socket in reach; let go, it is attached there.</summary>
        private void UpdateSockets(Frame f)
        {
            var nozzles = f.GetAllPumpNozzles();
            while (nozzles.Next())
            {
                var nozzle = nozzles.Current;
                // Attached nozzles are skipped whole, so their HoveredSocket is left as it was.
                if (nozzle->Fields.AttachedSocket != EntityRefSocket.None)
                {
                    continue;
                }

                if (nozzle->Grabbable.IsHeld())
                {
                    // Cleared first so a nozzle moved out of reach this tick stops hovering.
                    nozzle->Fields.HoveredSocket = EntityRefSocket.None;
                    // Compared squared to avoid square roots: a reach of 0.5 becomes 0.25, and a
                    // socket at squared distance 0.09 beats one at 0.16.
                    var nearest = f.Global->RulesSpec.SocketAttachDistance * f.Global->RulesSpec.SocketAttachDistance;
                    var sockets = f.GetAllSockets();
                    while (sockets.Next())
                    {
                        var distance = FPVector3.DistanceSquared(sockets.Current->Transform3D.Position, nozzle->Transform3D.Position);
                        // With <=, an equally near socket later in slot order replaces the earlier
                        // one.
                        if (distance <= nearest)
                        {
                            nearest = distance;
                            nozzle->Fields.HoveredSocket = sockets.Current->EntityRef;
                        }
                    }
                }
                else if (nozzle->Fields.HoveredSocket != EntityRefSocket.None)
                {
                    // Only a nozzle released while hovering attaches; one dropped out of reach has
                    // None here and stays loose.
                    AttachNozzleToSocket(f, nozzle, f.GetSocket(nozzle->Fields.HoveredSocket));
                }
            }
        }
    }
}
