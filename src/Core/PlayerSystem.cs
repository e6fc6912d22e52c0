/*
 * At start, creates one player entity with a head and two hand body parts for each player slot.
 * Every frame it moves those parts from the player's input. CreatePlayer places the player at a
 * spawn point and rotation from level data, stores references to the three parts and raises
 * PlayerCreated. Update unpacks each part's position, a packed uint offset from the player's
 * position, and its rotation, a packed uint quaternion, into the part's transform.
 */
using Photon.Deterministic;

namespace Quantum.Core
{
    public class PlayerSystem : SystemBase
    {
        public override void OnInit(Frame f)
        {
            for (int i = 0; i < f.PlayerCount; i++)
            {
                CreatePlayer(f, (PlayerRef)i);
            }
        }

        public unsafe void CreatePlayer(Frame f, PlayerRef player)
        {
            var playerEntity = f.CreatePlayer();
            var head = f.CreateBodyPart();
            var leftHand = f.CreateBodyPart();
            var rightHand = f.CreateBodyPart();
            
            var mapAsset = f.Map.UserAsset.Instance as LevelData;

            // Only slot 0 uses the first spawn point. Every other slot, including any beyond the
            // second, shares the second spawn point.
            if (player == (PlayerRef)0)
            {
                playerEntity->Transform3D.Position = mapAsset.Player1SpawnPoint;
                playerEntity->Transform3D.Rotation =
                    FPQuaternion.LookRotation(mapAsset.Player1SpawnDirection, FPVector3.Up);
            }
            else
            {
                playerEntity->Transform3D.Position = mapAsset.Player2SpawnPoint;
                playerEntity->Transform3D.Rotation =
                    FPQuaternion.LookRotation(mapAsset.Player2SpawnDirection, FPVector3.Up);
            }

            playerEntity->Fields.Owner = player;
            playerEntity->Fields.Head = (EntityRefBodyPart)head->EntityRef;
            playerEntity->Fields.LeftHand = (EntityRefBodyPart)leftHand->EntityRef;
            playerEntity->Fields.RightHand = (EntityRefBodyPart)rightHand->EntityRef;

            f.Events.PlayerCreated((EntityRefPlayer)playerEntity->EntityRef);
        }

        /// <summary>
        /// Places each player's head and hands from that player's packed input, around the player.
        /// </summary>
        public override unsafe void Update(Frame f)
        {
            var players = f.GetAllPlayers();
            while (players.Next())
            {
                var player = players.Current;
                var input = f.GetPlayerInput(player->Fields.Owner);
                var center = player->Transform3D.Position;
                SetTransformValues(f, center, player->Fields.Head, input->HeadPos, input->HeadRot);
                SetTransformValues(f, center, player->Fields.LeftHand, input->LeftHandPos, input->LeftHandRot);
                SetTransformValues(f, center, player->Fields.RightHand, input->RightHandPos, input->RightHandRot);
            }
        }

        private unsafe void SetTransformValues(Frame f, FPVector3 center, EntityRef entity, uint pos,
            uint rot)
        {
            // A packed position of zero leaves the part's transform untouched for this frame,
            // rotation included.
            if (pos == 0)
            {
                return;
            }

            var bodyPart = f.GetBodyPart((EntityRefBodyPart)entity);
            bodyPart->Transform3D.Position = center + DecompressVector(pos);
            bodyPart->Transform3D.Rotation = DecompressQuaternion(rot);
        }

        public FPQuaternion DecompressQuaternion(uint rot)
        {
            // The top two bits of rot pick which component was left out. The three lower 10-bit
            // fields hold the other three components.
            var x = DecompressQuaternionFP(rot >> 20 & 0x3FF);
            var y = DecompressQuaternionFP(rot >> 10 & 0x3FF);
            var z = DecompressQuaternionFP(rot & 0x3FF);

            return RebuildQuaternion(rot >> 30, x, y, z);
        }

        private FPQuaternion RebuildQuaternion(uint index, FP x, FP y, FP z)
        {
            // The left-out component is rebuilt as the square root of one minus the sum of the
            // other three squares, treating the quaternion as unit length. Index picks which
            // constructor argument receives it.
            var remained = FPMath.Sqrt(FP._1 - (x * x + y * y + z * z));

            switch (index)
            {
                case 0: return new FPQuaternion(remained, x, y, z);
                case 1: return new FPQuaternion(x, remained, y, z);
                case 2: return new FPQuaternion(x, y, remained, z);
                case 3: return new FPQuaternion(x, y, z, remained);
            }

            return FPQuaternion.Identity;
        }

        private FP DecompressQuaternionFP(uint bits)
        {
            // Bit 9 is the sign and the low 9 bits are the magnitude, shifted left by 7 as a raw
            // FP. For example, 0x205 gives FP.FromRaw(640) negated.
            var raw = FP.FromRaw((long)((bits & 0x1FF) << 7));
            return bits >> 9 == 0 ? raw : -raw;
        }

        public FPVector3 DecompressVector(uint pos)
        {
            return new FPVector3
            {
                X = DecompressFP(pos >> 20 & 0x3FF),
                Y = DecompressFP(pos >> 10 & 0x3FF),
                Z = DecompressFP(pos & 0x3FF)
            };
        }

        private FP DecompressFP(uint bits)
        {
            // Each 10-bit field is shifted left by 9 as a raw FP and then offset by subtracting 4,
            // so a field of 0 decodes to -4.
            var raw = FP.FromRaw((long)(bits << 9));
            return raw - 4;
        }
    }
}
