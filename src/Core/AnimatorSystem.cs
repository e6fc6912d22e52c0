/*
 * Advances every animator by the frame's delta time once per simulation tick.
 */
namespace Quantum.Core
{
    using Photon.Deterministic;

    public unsafe class AnimatorSystem : SystemBase
    {
        public override void Update(Frame f)
        {
            f.AnimatorUpdater.Update(f.DeltaTime);
        }
    }
}
