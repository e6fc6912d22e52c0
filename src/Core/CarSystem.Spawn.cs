namespace Quantum.Core
{
    public partial class CarSystem
    {
        /// <summary>A new car starts on the first path node unless a car still holds it.</summary>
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
