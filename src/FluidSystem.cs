/*
 * Places burning flammable points from the level data at init and reacts to fluid globules. A
 * globule that hits a flammable point lowers or raises the point's fire amount by the globule's
 * amount, clamped to the range 0 to 1. A globule that hits static geometry is destroyed and a
 * splat event is raised. A nozzle spray creates a new dynamic globule whose size and push both
 * come from the spray parameters.
 */
namespace Quantum
{
    using Core;
    using Physics3D;
    using Photon.Deterministic;

    public unsafe class FluidSystem : SystemBase, ISignalOnCollisionDynamicFlammablePointFluidGlobule, ISignalOnCollisionStaticFluidGlobule, ISignalOnNozzleSprayFluid
    {
        /// <summary>
        /// Every flammable point of the level starts burning, as a kinematic trigger sphere.
        /// </summary>
        public override void OnInit(Frame f)
        {
            foreach (var position in f.RuntimeConfig.LevelData.FlammablePointPositions)
            {
                var point = f.CreateFlammablePoint();
                point->Transform3D.Position = position;
                // FP._0_10 * 5 gives a sphere radius of 0.5.
                point->DynamicBody3D.InitKinematic(DynamicShape3D.CreateSphere(FP._0_10 * 5), null);
                point->DynamicBody3D.IsTrigger = true;
                // Fire starts at the top of its range, 1.
                point->Fields.FireAmount = FP._1;
            }
        }

        public override void Update(Frame f)
        {
        }

        public void OnCollisionDynamicFlammablePointFluidGlobule(Frame f, FlammablePoint* flammablePoint, FluidGlobule* fluid,
            DynamicCollisionInfo info)
        {
            // reduce or increase the flammable point fire amount
            if ((fluid->Fields.FluidType == FluidType.Air && flammablePoint->Fields.FireAmount < FP._0_20) ||
                fluid->Fields.FluidType == FluidType.Water)
            {
                // Water always dampens. Air dampens only a fire already below 0.2; for example,
                // fire 0.15 hit by air 0.1 drops to 0.05, and a result below 0 is clamped to 0.
                flammablePoint->Fields.FireAmount = FPMath.Clamp01(flammablePoint->Fields.FireAmount - fluid->Fields.FluidAmount);
            }
            else
            {
                // Every other case feeds the fire, including air when the fire is at 0.2 or more;
                // for example, 0.5 plus 0.1 of air gives 0.6, and the result is capped at 1.
                flammablePoint->Fields.FireAmount = FPMath.Clamp01(flammablePoint->Fields.FireAmount + fluid->Fields.FluidAmount);
            }
        }
        public void OnCollisionStaticFluidGlobule(Frame f, FluidGlobule* fluid,
                    StaticCollisionInfo info)
        {
            f.DestroyFluidGlobule(fluid);
            // The splat is raised at the static contact point and carries the globule's fluid
            // type.
            f.Events.SpawnGlobuleSplat(info.ContactPoint3D, fluid->Fields.FluidType);
        }

        public void OnNozzleSprayFluid(Frame f, PumpNozzle* pumpNozzle, FluidType fluidType, FP amount, FP velocity)
        {
            var globule = f.CreateFluidGlobule();
            globule->Transform3D.Position = pumpNozzle->Transform3D.Position;
            globule->Transform3D.Rotation = FPQuaternion.Identity;
            globule->Fields.FluidType = fluidType;
            globule->Fields.FluidAmount = amount;
            globule->DynamicBody3D.InitDynamic(
                DynamicShape3D.CreateSphere(f.Global->RulesSpec.FluidGlobuleColliderSize * amount), FP._1);

            // The push follows the nozzle's forward axis and scales directly with the velocity
            // argument.
            globule->DynamicBody3D.AddForce(pumpNozzle->Transform3D.Rotation * FPVector3.Forward * velocity);
            globule->Prefab.Current = f.Global->RulesSpec.FluidGlobulePrefabName;
        }
    }
}
