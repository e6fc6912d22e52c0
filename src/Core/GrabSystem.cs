/*
 * Creates one socket per entry in the map's level data at init and updates sockets each tick.
 * Attaching a nozzle clears its hover target, records the socket, raises an attach event, and
 * turns it into a kinematic box pinned in front of the socket. Detaching only clears the socket
 * link and raises an event; it does not change the body.
 */
namespace Quantum.Core
{
    using Photon.Deterministic;

    public unsafe partial class GrabSystem : SystemBase
    {
        public override void OnInit(Frame f)
        {
            LevelData levelData = (LevelData)f.Map.UserAsset.Instance;
            for (int i = 0; i < levelData.SocketSpawnPositions.Length; i++)
            {
                SpawnSocket(
                    f,
                    levelData.SocketSpawnPositions[i].SpawnPosition,
                    levelData.SocketSpawnPositions[i].SpawnDirection,
                    levelData.SocketSpawnPositions[i].SocketSpec);
            }
        }

        public override void Update(Frame f)
        {
            UpdateSockets(f);
        }

        public void AttachNozzleToSocket(Frame f, PumpNozzle* nozzle, Socket* socket)
        {
            nozzle->Fields.HoveredSocket = EntityRefSocket.None;
            nozzle->Fields.AttachedSocket = socket->EntityRef;
            f.Events.AttachNozzle(nozzle->EntityRef, socket->EntityRef);

            // The body is rebuilt as kinematic, so physics stops moving the nozzle while it stays
            // attached.
            nozzle->DynamicBody3D.InitKinematic(DynamicShape3D.CreateBox(f.Global->RulesSpec.NozzleBoxColliderExtents), null);
            // Places the nozzle 0.1 units out along the socket's forward axis.
            nozzle->Transform3D.Position = socket->Transform3D.Position + socket->Transform3D.Rotation * FPVector3.Forward * FP._0_10;
            // Composes a 180-degree yaw with the socket's rotation, which flips the nozzle's
            // facing relative to the socket.
            nozzle->Transform3D.Rotation = FPQuaternion.Euler(0, 180, 0) * socket->Transform3D.Rotation;
        }

        public static void DetachNozzle(Frame f, PumpNozzle* nozzle)
        {
            nozzle->Fields.AttachedSocket = EntityRefSocket.None;
            f.Events.DetachNozzle(nozzle->EntityRef);
        }
    }
}
