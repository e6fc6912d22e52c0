namespace Quantum.Core
{
    public partial class CarSystem
    {
        /// <summary>
        /// A new car starts at the first path node, facing along it, unless a car still holds that node.
        /// </summary>
        private static unsafe void MaybeSpawnNextCar(Frame f)
        {
            if (IsPathNodeBlocked(f, 0))
            {
                return;
            }

            var node = f.RuntimeConfig.LevelData.CarPath[0];
            var car = f.CreateCar();
            car->Transform3D.Position = node.Position;
            car->Transform3D.Rotation = node.Rotation;
        }
    }
}
