/*
 * Builds a player the way the game would have one, for the mod to pose. It places a Skateboard and
 * a Player at the given spot and hangs an Avatar under the player with an AvatarAnimation, a
 * disabled BipedIK and an AvatarIKController. It then grows a bone tree whose offsets are
 * fractions of the height. The arm and leg chains are wired into the IK's limb solvers, and the
 * hand and ankle properties read them back from there. At the end of construction every bone's
 * local pose is recorded, so OffsetFromBind can later tell how far the mod moved the bones and
 * whether it put them back.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Skating;
using UnityEngine;

namespace Example
{
    // A player as the game would make one: a rigged avatar, sized to a height, whose BipedIK
    // starts switched off, standing across a board of its own as on a skateboard.
    public sealed class Rig
    {
        /// <summary>
        /// These are offsets from the hand to each finger's first joint, as fractions of the
        /// height. Bone is given -s times x, so the thumb's 0.01 lands toward the body's midline on
        /// both sides.
        /// </summary>
        private static readonly (string name, float x, float z)[] Fingers =
            { ("Index", 0f, 0.02f), ("Middle", 0f, 0.007f), ("Ring", 0f, -0.006f), ("Little", 0f, -0.018f), ("Thumb", 0.01f, 0.03f) };

        public readonly Player Player;
        public readonly Skateboard Board;
        public readonly Avatar Avatar;
        public readonly BipedIK IK;
        public readonly Transform Pelvis;
        private readonly float _height;
        private readonly List<Transform> _bones;
        /// <summary>
        /// _bind is index-aligned with _bones: entry i holds bone i's local position and rotation,
        /// captured as the constructor ends.
        /// </summary>
        private readonly List<(Vector3 position, Quaternion rotation)> _bind = new List<(Vector3, Quaternion)>();

        public Rig(float height, Vector3 position)
        {
            _height = height;
            // The board has no parent, so its local position is its world position.
            Board = new GameObject("Skateboard").AddComponent<Skateboard>();
            Board.transform.localPosition = position;
            Player = new GameObject("Player").AddComponent<Player>();
            // Across the board: the body faces the board's right.
            Player.transform.SetPositionAndRotation(position, Quaternion.AngleAxis(90f, Vector3.up));

            var avatarObject = new GameObject("Avatar");
            avatarObject.transform.SetParent(Player.transform, false);
            Avatar = avatarObject.AddComponent<Avatar>();
            Avatar.Animation = avatarObject.AddComponent<AvatarAnimation>();
            IK = avatarObject.AddComponent<BipedIK>();
            // Because the IK starts disabled, the tests can read IK.enabled as a sign of whether
            // the mod has bound this rider or released it.
            IK.enabled = false;
            avatarObject.AddComponent<AvatarIKController>().BodyIK = IK;
            Player.Avatar = Avatar;

            // Lengths are fractions of the height; the avatar faces its +z with its left at -x.
            Pelvis = Bone(avatarObject.transform, "Hips", 0f, 0.53f, 0f);
            // At 1.7 m the hips sit 0.901 above the avatar root. Above them the spine adds 0.119,
            // the chest 0.238, the neck 0.187 and the head 0.102.
            var spine = Bone(Pelvis, "Spine", 0f, 0.07f, 0f);
            var chest = Bone(spine, "Chest", 0f, 0.14f, 0f);
            Bone(Bone(chest, "Neck", 0f, 0.11f, 0f), "Head", 0f, 0.06f, 0f);
            IK.references.pelvis = Pelvis;
            IK.references.spine = new Il2CppReferenceArray<Transform>(new[] { spine, chest });
            IK.solvers.pelvis.transform = Pelvis;
            // s is -1 for the left side, so every x offset on that side lands at negative x, where
            // the avatar's left is.
            foreach (var (side, s) in new[] { ("Left", -1f), ("Right", 1f) })
            {
                var shoulder = Bone(chest, side + " Shoulder", s * 0.03f, 0.09f, 0f);
                var arm = Bone(shoulder, side + " Upper Arm", s * 0.09f, 0f, 0f);
                var forearm = Bone(arm, side + " Forearm", s * 0.01f, -0.18f, -0.015f);
                var hand = Bone(forearm, side + " Hand", 0f, -0.15f, 0.03f);
                foreach (var (finger, x, z) in Fingers)
                {
                    var joint = Bone(hand, $"{side} {finger} 1", -s * x, -0.07f, z);
                    joint = Bone(Bone(joint, $"{side} {finger} 2", 0f, -0.03f, 0f), $"{side} {finger} 3", 0f, -0.022f, 0f);
                    Bone(joint, $"{side} {finger} End", 0f, -0.018f, 0f);
                }
                // At 1.7 m the hip joint sits 0.051 below the pelvis, the knee 0.3995 below that
                // and the ankle 0.3825 lower, about 0.834 in all. That puts the ankle about 0.068
                // above the avatar root.
                var thigh = Bone(Pelvis, side + " Thigh", s * 0.055f, -0.03f, 0f);
                var calf = Bone(thigh, side + " Calf", 0f, -0.235f, 0.012f);
                var foot = Bone(calf, side + " Foot", 0f, -0.225f, -0.012f);
                Bone(Bone(foot, side + " Toes", 0f, -0.03f, 0.1f), side + " Toes End", 0f, 0f, 0.04f);

                // The shoulders go to the Avatar's own fields. The upper arm, forearm and hand,
                // and the thigh, calf and foot, become the three bones of their side's limb
                // solvers.
                var left = s < 0f;
                if (left) Avatar.LeftShoulder = shoulder;
                else Avatar.RightShoulder = shoulder;
                Limb(left ? IK.solvers.leftHand : IK.solvers.rightHand, arm, forearm, hand);
                Limb(left ? IK.solvers.leftFoot : IK.solvers.rightFoot, thigh, calf, foot);
            }

            // This runs only after the tree is complete. It lists the pelvis first and then its
            // subtree depth first, and leaves out the avatar root and the Player.
            _bones = new List<Transform>(Pelvis.GetComponentsInChildren<Transform>(true));
            foreach (var bone in _bones) _bind.Add((bone.localPosition, bone.localRotation));
        }

        /// <summary>
        /// Hands and ankles are read from each solver's bone3, so they are whatever transform Limb
        /// assigned there.
        /// </summary>
        public Transform LeftHand => IK.solvers.leftHand.bone3.transform;
        public Transform RightHand => IK.solvers.rightHand.bone3.transform;
        public Transform LeftAnkle => IK.solvers.leftFoot.bone3.transform;
        public Transform RightAnkle => IK.solvers.rightFoot.bone3.transform;

        private Transform Bone(Transform parent, string name, float x, float y, float z)
        {
            var bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            // Offsets are scaled by the height, so a 1.9 m rider's hips sit 1.007 above the root.
            bone.localPosition = new Vector3(x, y, z) * _height;
            return bone;
        }

        private static void Limb(IKSolverLimb limb, Transform upper, Transform lower, Transform end)
        {
            limb.bone1.transform = upper;
            limb.bone2.transform = lower;
            limb.bone3.transform = end;
        }

        // The largest distance and angle of any bone's local pose from the pose it was built in.
        public (float distance, float angle) OffsetFromBind()
        {
            // The distance and the angle are maxima taken separately, so they may come from
            // different bones.
            var largest = (distance: 0f, angle: 0f);
            for (var i = 0; i < _bones.Count; i++)
            {
                largest.distance = Mathf.Max(largest.distance, Vector3.Distance(_bones[i].localPosition, _bind[i].position));
                largest.angle = Mathf.Max(largest.angle, Quaternion.Angle(_bones[i].localRotation, _bind[i].rotation));
            }
            return largest;
        }
    }
}
