// Stand-in for the engine's collision reports.
using Photon.Deterministic;

namespace Quantum.Physics3D;

public struct DynamicCollisionInfo
{
}

public struct StaticCollisionInfo
{
    public FPVector3 ContactPoint3D;
}
