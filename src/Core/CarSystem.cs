/*
 * Moves cars along the level's car path every frame. A countdown calls MaybeSpawnNextCar when it
 * expires. Each car then either holds at the repair stop, stops in front of an occupied node,
 * advances to the next node, or is destroyed after the last node. The global CurrentCar lets only
 * one car hold at the repair stop. ReleaseCar clears it and marks that car as exiting, and exiting
 * cars skip both the repair stop and the blocking check.
 */
using System;
using Photon.Deterministic;

namespace Quantum.Core
{
    public partial class CarSystem : SystemBase
    {
        public override unsafe void Update(Frame f)
        {
            var rulesSpec = f.Global->RulesSpec;
            var mapData = f.RuntimeConfig.LevelData;
            
            f.Global->TimeUntilNextCar -= f.DeltaTime;
            if (f.Global->TimeUntilNextCar <= 0)
            {
                // Time for the next car.
                MaybeSpawnNextCar(f);
                // The countdown is re-rolled from the rules' interval range only after it expires,
                // using the deterministic frame RNG.
                f.Global->TimeUntilNextCar = f.RNG->Next(rulesSpec.MinCarInterval, rulesSpec.MaxCarInterval);
            }
            
            var allCarsIter = f.GetAllCars();
            while (allCarsIter.Next())
            {
                var car = allCarsIter.Current;
                var carPathNode = mapData.CarPath[car->Fields.PathIndex];

                // Arrival means the car is within 0.1 units of the node, because the squared
                // distance is compared against 0.01.
                if (FPVector3.DistanceSquared(car->Transform3D.Position, carPathNode.Position) < FP._0_01)
                {
                    // Car arrived at the current path node.
                    if (carPathNode.IsRepairStop && !car->Fields.IsExiting)
                    {
                        // Handle repair stop (the car does not arrive there if it's about to exit)
                        Assert.Check(f.Global->CurrentCar == EntityRefCar.None || f.Global->CurrentCar == (EntityRefCar)car->EntityRef);
                        // The car stays current, and the movement below is skipped every frame,
                        // until ReleaseCar sets IsExiting.
                        f.Global->CurrentCar = (EntityRefCar)car->EntityRef;
                        continue;
                    }

                    var nextPathIndex = car->Fields.PathIndex + 1;
                    // Reaching the final node removes the car. This check comes before
                    // IsPathNodeBlocked, which throws for an index equal to the path length.
                    if (nextPathIndex == mapData.CarPath.Length)
                    {
                        f.DestroyCar(car);
                        continue;
                    }

                    // A node counts as blocked when any car already has it as its PathIndex. Speed
                    // is reset, so the waiting car accelerates again from zero once the node
                    // frees.
                    if (!car->Fields.IsExiting && IsPathNodeBlocked(f, nextPathIndex))
                    {
                        // The node we are trying to reach is blocked by another car - don't go there
                        car->Fields.Speed = 0;
                        continue;
                    }
                    
                    car->Fields.PathIndex = nextPathIndex;
                    // Refreshing the node makes the car head for the new node within this same
                    // frame.
                    carPathNode = mapData.CarPath[car->Fields.PathIndex];
                }

                // Move along path
                car->Fields.Speed = FPMath.Min(rulesSpec.CarMaxSpeed, 
                    car->Fields.Speed + rulesSpec.CarAcceleration * f.DeltaTime);

                // Example: with speed 0, acceleration 2 and delta time 0.1, speed becomes 0.2 and
                // the car moves 0.02 toward the node this frame.
                car->Transform3D.Position = FPVector3.MoveTowards(car->Transform3D.Position, carPathNode.Position,
                    car->Fields.Speed * f.DeltaTime);

                car->Transform3D.Rotation = FPQuaternion.RotateTowards(car->Transform3D.Rotation, carPathNode.Rotation,
                    rulesSpec.CarTurnSpeed * f.DeltaTime);
            }
        }
        
        public static unsafe void ReleaseCar(Frame f)
        {
            if (f.Global->CurrentCar != EntityRefCar.None)
            {
                f.GetCar(f.Global->CurrentCar)->Fields.IsExiting = true;
                f.Global->CurrentCar = EntityRefCar.None;
            }
        }
        
        private static unsafe bool IsPathNodeBlocked(Frame f, int i)
        {
            var path = f.RuntimeConfig.LevelData.CarPath;
            if (i < 0 || i >= path.Length)
            {
                throw new InvalidOperationException($"Invalid path index {i}");
            }

            var allCarsIter = f.GetAllCars();
            while (allCarsIter.Next())
            {
                if (i == allCarsIter.Current->Fields.PathIndex)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
