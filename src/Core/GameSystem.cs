/*
 * Copies the runtime config's rules spec into frame globals at init, where the grab, interaction,
 * pump and fluid systems read it.
 */
namespace Quantum.Core
{
    using Photon.Deterministic;

    public unsafe class PhysicsSystemPre : PhysicsSystemBase
    {
    }

    public unsafe class GameSystem : SystemBase
    {
        public override void OnInit(Frame f)
        {
            f.Global->RulesSpec = f.RuntimeConfig.RulesSpec;
        }
        public override void Update(Frame f)
        {
        }
    }
}
