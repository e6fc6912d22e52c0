/*
 * Spawns the level's interactive buttons at init, then each tick turns every player's hand-button
 * edges and queued player commands into grab and throw actions and counts down button cooldowns.
 * Button presses and player commands go through the same HandleGrab and HandleThrow calls, so both
 * input sources behave alike. Detaching a nozzle unparents it, makes it a dynamic body and pushes
 * it away.
 */
namespace Quantum.Core
{
    using Photon.Deterministic;
    using Quantum;

    public unsafe partial class InteractionSystem : SystemBase, ISignalOnContainerGrabbed, ISignalOnContainerReleased, ISignalDetachNozzle
    {
        public override void OnInit(Frame f)
        {
            LevelData levelData = (LevelData)f.Map.UserAsset.Instance;
            for (int i = 0; i < levelData.ButtonSpawnPositions.Length; i++)
            {
                var button = f.CreateInteractiveButton();
                button->Transform3D.Position = levelData.ButtonSpawnPositions[i].SpawnPosition;
                button->Transform3D.Rotation = levelData.ButtonSpawnPositions[i].SpawnRotation;
                // Buttons are kinematic trigger boxes, so they report overlaps without being
                // pushed by physics.
                button->DynamicBody3D.InitKinematic(DynamicShape3D.CreateBox(f.Global->RulesSpec.InteractiveButtonTriggerExtents), null);
                button->DynamicBody3D.IsTrigger = true;
                button->Prefab.Current = f.Global->RulesSpec.InteractiveButtonPrefabName;

            }
        }


        public override void Update(Frame f)
        {
            PlayerIterator it = f.GetAllPlayers();
            while (it.Next())
            {
                Player* player = it.Current;
                Input* input = f.GetPlayerInput(player->Fields.Owner);
                // A zero head position counts as no usable input this tick, so the player is
                // skipped entirely, including any queued command.
                if (input->HeadPos == 0)
                {
                    continue;
                }

                // The edges are checked independently, and grabs run before throws, so a tick that
                // reports both a press and a release on one hand grabs and then throws.
                if (input->LeftButton.WasPressed)
                    HandleGrab(f, player, new Commands.GrabCommand { LeftHand = true });
                if (input->RightButton.WasPressed)
                    HandleGrab(f, player, new Commands.GrabCommand { LeftHand = false });
                // A release throws with the velocity sampled for that same hand.
                if (input->LeftButton.WasReleased)
                    HandleThrow(f, player, new Commands.ThrowCommand { LeftHand = true, Velocity = input->LeftVelocity });
                if (input->RightButton.WasReleased)
                    HandleThrow(f, player, new Commands.ThrowCommand { LeftHand = false, Velocity = input->RightVelocity });

                // A command is handled in addition to the button edges above, so one tick can grab
                // twice for the same player.
                var command = f.GetPlayerCommand(player->Fields.Owner);
                switch (command) {
                case Commands.GrabCommand cmd:
                    
                    // Grab command received
                    Log.Write("Received grab command for player " + player->Fields.Owner);
                    HandleGrab(f, player,cmd);
                    break;
                case Commands.ThrowCommand throwCmd:
                    Log.Write("Received throw command for player " + player->Fields.Owner);
                    HandleThrow(f, player, throwCmd);
                    break;
                default:
                break;
                }
            }

            UpdateButtons(f);
        }

        private void UpdateButtons(Frame f)
        {
            InteractiveButtonIterator iter = f.GetAllInteractiveButtons();

            while (iter.Next())
            {
                // Cooldown only decreases while positive and can finish up to one delta time below
                // zero; for example 0.02 minus 0.0333 leaves -0.0133. Nothing here resets it.
                if(iter.Current->Fields.Cooldown > 0) {
                    iter.Current->Fields.Cooldown -= f.DeltaTime;
                }
            }
        }

        public void DetachNozzle(Frame f, PumpNozzle* pumpNozzle, FluidType spilledFluidType)
        {
            // Clearing the parent comes before the body switch, so the nozzle is no longer tied to
            // another entity when it starts simulating.
            pumpNozzle->Child3D.Parent = EntityRef.None;
            // Reuses the current collider shape and gives the body a mass of 1.
            pumpNozzle->DynamicBody3D.InitDynamic(pumpNozzle->DynamicBody3D.GetShape(), FP._1);
            // The push direction is the nozzle's forward axis, negated and scaled by
            // DetachNozzleForce.
            pumpNozzle->DynamicBody3D.AddForce(
                pumpNozzle->Transform3D.Rotation * FPVector3.Forward *
                -f.Global->RulesSpec.DetachNozzleForce);
        }
    }
}
