/*
 * Turns a player's grab and throw commands for one hand into button presses and grab or release
 * signals. A grab first tests the hand against every button's trigger box and stops there if the
 * hand is inside one. Only otherwise does it pick the nearest unheld grabbable in reach, detaching
 * a socketed nozzle first. Holding means the container's Holder and Child3D parent are the hand,
 * which OnContainerGrabbed sets and OnContainerReleased clears.
 */
namespace Quantum.Core
{
    using Photon.Deterministic;

    public unsafe partial class InteractionSystem
    {
        /// <summary>A hand in a button's box presses it, else it takes the nearest free grabbable in reach.</summary>
        private void HandleGrab(Frame f, Player* player, Commands.GrabCommand command)
        {
            var rules = f.Global->RulesSpec;
            // The command's LeftHand flag picks which hand entity is used.
            var hand = f.GetBodyPart(command.LeftHand ? player->Fields.LeftHand : player->Fields.RightHand);
            var position = hand->Transform3D.Position;

            var buttons = f.GetAllInteractiveButtons();
            while (buttons.Next())
            {
                var button = buttons.Current;
                var rotation = button->Transform3D.Rotation;
                // The conjugate of the button's rotation is its inverse for a unit quaternion, so
                // this turns the hand's offset into the button's local axes and the box test
                // follows the button's orientation.
                var local = new FPQuaternion(-rotation.X, -rotation.Y, -rotation.Z, rotation.W) * (position - button->Transform3D.Position);
                var extents = rules.InteractiveButtonTriggerExtents;
                // Extents act as half-sizes per axis: with extents (0.1, 0.05, 0.1) a local offset
                // of (0.08, -0.03, 0) is inside and (0.12, 0, 0) is not.
                if (FPMath.Abs(local.X) <= extents.X && FPMath.Abs(local.Y) <= extents.Y && FPMath.Abs(local.Z) <= extents.Z)
                {
                    // A press during cooldown is swallowed; the hand still returns below without
                    // grabbing.
                    if (button->Fields.Cooldown <= 0)
                    {
                        CarSystem.ReleaseCar(f);
                        button->Fields.Cooldown = rules.ButtonCooldown;
                    }

                    // Returning on the first box hit means a hand inside any button never grabs,
                    // and only the first such button in slot order is pressed.
                    return;
                }
            }

            var nearest = default(EntityComponents);
            // Starting from the squared grab reach, only grabbables within reach can be chosen.
            var nearestDistance = rules.GrabDistance * rules.GrabDistance;
            using var grabbables = f.GetAllGrabbables();
            foreach (var grabbable in grabbables)
            {
                var distance = FPVector3.DistanceSquared(Entity.GetTransform3D(grabbable.Entity)->Position, position);
                // Held items are passed over, and with <= a later, equally near item wins.
                if (!grabbable.Grabbable->IsHeld() && distance <= nearestDistance)
                {
                    nearest = grabbable;
                    nearestDistance = distance;
                }
            }

            // If nothing free was in reach, the default value's Entity is still null.
            if (nearest.Entity == null)
            {
                return;
            }

            // GetPumpNozzle gives null unless the ref's type is PumpNozzle, so a grabbed pump
            // handle skips the detach.
            var nozzle = f.GetPumpNozzle(nearest.Entity->EntityRef);
            if (nozzle != null && nozzle->Fields.AttachedSocket != EntityRefSocket.None)
            {
                GrabSystem.DetachNozzle(f, nozzle);
            }

            f.Signals.Raise<ISignalOnContainerGrabbed>(s => s.OnContainerGrabbed(f, hand->EntityRef, nearest));
        }

        private void HandleThrow(Frame f, Player* player, Commands.ThrowCommand command)
        {
            EntityRef hand = command.LeftHand ? player->Fields.LeftHand : player->Fields.RightHand;
            using var grabbables = f.GetAllGrabbables();
            foreach (var grabbable in grabbables)
            {
                // Every grabbable whose Holder is this hand is released, each through its own
                // signal.
                if (grabbable.Grabbable->Holder == hand)
                {
                    f.Signals.Raise<ISignalOnContainerReleased>(s => s.OnContainerReleased(f, grabbable, command.Velocity));
                }
            }
        }

        public void OnContainerGrabbed(Frame f, EntityRef hand, EntityComponents container)
        {
            container.Grabbable->Holder = hand;
            // With the hand as parent, Child3D.NextTransform3D makes the container follow the
            // hand.
            container.Child3D->Parent = hand;
        }

        public void OnContainerReleased(Frame f, EntityComponents container, FPVector3 velocity)
        {
            container.Grabbable->Holder = EntityRef.None;
            container.Child3D->Parent = EntityRef.None;
            // The command's velocity goes to AddForce after the parent link is cleared.
            container.DynamicBody3D->AddForce(velocity);
        }
    }
}
