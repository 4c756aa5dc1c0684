// Stand-in for the game's own types that the mod reads (Il2CppScheduleOne.…): the players,
// their avatars with the avatar's animation and IK controller, and the skateboard. They hold
// what the game would set; the example sets it here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne.AvatarFramework.Animation;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public static readonly List<Player> PlayerList = new List<Player>();

        public Il2CppScheduleOne.AvatarFramework.Avatar Avatar;
        public Il2CppScheduleOne.Skating.Skateboard ActiveSkateboard;
    }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    public class Avatar : MonoBehaviour
    {
        public Transform LeftShoulder;
        public Transform RightShoulder;
        public AvatarAnimation Animation;
        public bool Ragdolled;
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Animation
{
    public class AvatarAnimation : MonoBehaviour
    {
        // The animator poses the bones here in the game; nothing animates them in this stand-in.
        // Kept out of line so that Harmony's patches reach every call.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
        }
    }

    public class AvatarIKController : MonoBehaviour
    {
        public BipedIK BodyIK;
    }
}

namespace Il2CppScheduleOne.Skating
{
    public class Skateboard : MonoBehaviour
    {
    }
}
