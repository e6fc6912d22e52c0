/*
 * Builds the ordered list of simulation systems, starting with the physics pre-step and ending
 * with the animator. Both parameters are ignored, so every call returns the same set of systems in
 * the same order.
 */
namespace Quantum {
using Core;
using Physics3D;
using Photon.Deterministic;

    public static unsafe class SystemSetup {
        public static SystemBase[] CreateSystems(RuntimeConfig gameConfig, SimulationConfig simulationConfig) {
            return new SystemBase[] {
                new PhysicsSystemPre(),
                new NavMeshAgentSystem(),
                new GameSystem(),
                new GrabSystem(),
                new PumpSystem(),
                new CarSystem(),
                new Child3DSystem(),
                new InteractionSystem(),
                new PlayerSystem(),
                new FluidSystem(),
                new AnimatorSystem(),
            };
        }
    }
}
