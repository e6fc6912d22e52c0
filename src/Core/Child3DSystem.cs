/*
 * Keeps child entities attached to their parent. Every frame it overwrites each child's transform
 * with the one its Child3D computes. Destroying a parent also destroys every child whose Parent
 * field points to it.
 */
using Photon.Deterministic;

namespace Quantum.Core
{
    public class Child3DSystem : SystemBase, ISignalOnEntityDestroy
    {
        public unsafe void OnEntityDestroy(Frame f, Entity* entity)
        {
            // Destroy all Child 3D entities attached to this entity
            using var iter = f.GetAllChild3Ds();
            var parent = entity->EntityRef;
            
            for (int i = 0; i < iter.Count; i++)
            {
                if (iter[i].Child3D->Parent == parent)
                {
                    f.DestroyEntity(iter[i].Entity);
                }
            }
        }
        
        public override unsafe void Update(Frame f)
        {
            using var iter = f.GetAllChild3Ds();
            
            for (int i = 0; i < iter.Count; i++)
            {
                // The whole transform is replaced, so any value set earlier in the frame is
                // overwritten.
                var transform = Entity.GetTransform3D(iter[i].Entity);
                *transform = iter[i].Child3D->NextTransform3D(f, iter[i].Entity);
            }
        }
    }
}
