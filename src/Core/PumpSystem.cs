/*
 * Builds each pump from the level data as a pump entity with a kinematic handle and two dynamic
 * nozzles, one for input and one for output. Each tick it snaps any handle that is not held back
 * to the pump's visual handle position. It then turns the change in handle value since the last
 * tick into fluid moved from one nozzle to the other. The last handle value kept on the pump is
 * the state that links one tick to the next.
 */
using Photon.Deterministic;

namespace Quantum.Core
{
    public unsafe class PumpSystem : SystemBase
    {
        public override void OnInit(Frame f)
        {
            PumpSpec spec = f.RuntimeConfig.PumpSpec.Instance;
            // Level data is read through the runtime config's map asset here.
            LevelData levelData = (LevelData)f.RuntimeConfig.Map.Instance.UserAsset.Instance;

            for (int i = 0; i < levelData.PumpPositions.Length; i++)
            {
                Pump* pump = f.CreatePump();
                pump->Transform3D.Rotation = FPQuaternion.Identity;
                pump->Transform3D.Position = levelData.PumpPositions[i];
                pump->Prefab.Current = spec.PrefabName;

                // create the pump handle
                PumpHandle* handle = f.CreatePumpHandle();
                handle->Transform3D.Rotation = FPQuaternion.Identity;
                // The start position is the world up vector, not an offset from the pump; Update
                // moves the handle to the visual handle position on any tick it is not held.
                handle->Transform3D.Position = FPVector3.Up;
                // The handle is a kinematic sphere with a radius of 0.1.
                handle->DynamicBody3D.InitKinematic(DynamicShape3D.CreateSphere(FP._0_10), null);
                pump->Fields.PumpHandle = handle->EntityRef;

                // create the nozzles
                PumpNozzle* inputNozzle = f.CreatePumpNozzle();
                // FP._0_10 * 5 is 0.5, so the input nozzle starts 0.5 along -X and 0.5 up from the
                // pump.
                inputNozzle->Transform3D.Position = pump->Transform3D.Position + new FPVector3(-FP._0_10 * 5, FP._0_10 * 5, 0);
                inputNozzle->Transform3D.Rotation = FPQuaternion.Identity;
                inputNozzle->DynamicBody3D.InitDynamic(DynamicShape3D.CreateBox(f.Global->RulesSpec.NozzleBoxColliderExtents), FP._1);
                pump->Fields.InputNozzle = inputNozzle->EntityRef;
                inputNozzle->Prefab.Current = "Nozzle";

                PumpNozzle* outputNozzle = f.CreatePumpNozzle();
                // The output nozzle is the mirror image, at 0.5 along +X and 0.5 up.
                outputNozzle->Transform3D.Position = pump->Transform3D.Position + new FPVector3(FP._0_10 * 5, FP._0_10 * 5, 0);
                outputNozzle->Transform3D.Rotation = FPQuaternion.Identity;
                // Nozzles are dynamic boxes of mass 1, so they fall and can be moved until
                // something attaches them.
                outputNozzle->DynamicBody3D.InitDynamic(DynamicShape3D.CreateBox(f.Global->RulesSpec.NozzleBoxColliderExtents), FP._1);
                pump->Fields.OutputNozzle = outputNozzle->EntityRef;
                outputNozzle->Prefab.Current = "Nozzle";
            }
        }

        public override void Update(Frame f)
        {
            PumpSpec pumpSpec = f.RuntimeConfig.PumpSpec.Instance;
            PumpIterator it = f.GetAllPumps();

            while (it.Next())
            {
                Pump* pump = it.Current;
                // Each pump is assumed to hold a valid handle reference created in OnInit.
                PumpHandle* handle = f.GetPumpHandle(pump->Fields.PumpHandle);

                // handle position "physics"
                if (!handle->Grabbable.IsHeld())
                {
                    // handle is not being held, so we need to sync up the position
                    handle->Transform3D.Position = pump->GetVisualHandlePosition(f);
                }

                // move fluid when the handle was moved
                var diff = pump->Fields.LastHandleValue - pump->GetHandleValue(f);
                // Both nozzle references are resolved on every tick, even when the handle has not
                // moved.
                var input = f.GetPumpNozzle(pump->Fields.InputNozzle);
                var output = f.GetPumpNozzle(pump->Fields.OutputNozzle);
                // A negative difference means the handle value rose. For example, going from 0.3
                // to 0.5 gives diff = -0.2, so 0.2 is taken from the input nozzle and sprayed at
                // the output with FluidGlobuleVelocity × 0.2.
                if (diff < 0)
                {
                    var fluid = ((EntityRefPumpNozzle)input->EntityRef).TakeFluid(f, FPMath.Abs(diff));
                    ((EntityRefPumpNozzle)output->EntityRef).PutFluid(f, fluid.FluidType, fluid.Amount,
                        f.Global->RulesSpec.FluidGlobuleVelocity * FPMath.Abs(diff));
                }
                else if (diff > 0)
                {
                    // A falling handle value runs the pump in reverse, moving fluid from the
                    // output nozzle back to the input nozzle. The spray speed again scales with
                    // how far the handle moved.
                    var fluid = ((EntityRefPumpNozzle)output->EntityRef).TakeFluid(f, FPMath.Abs(diff));
                    ((EntityRefPumpNozzle)input->EntityRef).PutFluid(f, fluid.FluidType, fluid.Amount,
                        f.Global->RulesSpec.FluidGlobuleVelocity * FPMath.Abs(diff));
                }

                // store last handle value to compare the next frame
                pump->Fields.LastHandleValue = pump->GetHandleValue(f);
            }
        }
    }
}
