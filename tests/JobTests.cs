/*
 * Runs the example Host through whole rides and checks what the mod leaves behind. The checks
 * cover the pose after mounting and the captured pose being replayed while the board moves or the
 * IK and animation try to change it. They also cover the rig being restored on dismount, rebinding
 * on another board, refusal with a logged warning for a rider lying on its side, clamping of the
 * handlebar rise, and no binding without a left grip or with the pelvis moved out of the avatar.
 * Dispose dismounts everyone and then empties the shared lists, so no rider from one test is
 * listed in the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Example;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Skating;
using UnityEngine;
using Xunit;

namespace ElectricScooter.Tests
{
    // One class, so the tests run one at a time: the mod keeps its riders in static state.
    public sealed class JobTests : IDisposable
    {
        public JobTests()
        {
            Host.Load();
        }

        // Everyone gets off, so the next test starts with no rider bound.
        public void Dispose()
        {
            // The run comes before the lists are cleared, so the riders are still in PlayerList
            // when the mod sees them dismount and releases them.
            foreach (var rig in Host.Rigs) rig.Player.ActiveSkateboard = null;
            Host.Run(1);
            Host.Rigs.Clear();
            Player.PlayerList.Clear();
        }

        private static Rig Mount(float height)
        {
            var rig = Host.AddRider(height);
            rig.Player.ActiveSkateboard = rig.Board;
            return rig;
        }

        /// <summary>
        /// 0 means the left grip is still at ScooterModel.BarHeight, that is, the bar was not
        /// raised.
        /// </summary>
        private static float Rise(Rig rig) => Program.Grip(ScooterModel.Parts(rig.Board), true).localPosition.y - ScooterModel.BarHeight;

        /// <summary>
        /// One distance is compared to the tolerance rather than each axis; the default is 1 mm.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f)
        {
            Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");
        }

        [Fact]
        public void MountStandsTheRiderOnTheDeckWithHandsOnTheGrips()
        {
            var rig = Mount(1.7f);
            Host.Run(3);

            // The scooter parts are expected as the board's first child, named ScooterModel.Name.
            Assert.Equal(ScooterModel.Name, rig.Board.transform.GetChild(0).name);
            var parts = rig.Board.transform.GetChild(0);
            Assert.True(rig.IK.enabled);
            Assert.True(RiderPose.Holds(rig.Board));
            Assert.InRange(Rise(rig), 0.15f, 0.4f);
            // The feet are expected 0.16 either side of the scooter's centre along its z, the left
            // ahead, rounded to three places.
            Assert.Equal(0.16f, parts.InverseTransformPoint(rig.LeftAnkle.position).z, 3);
            Assert.Equal(-0.16f, parts.InverseTransformPoint(rig.RightAnkle.position).z, 3);
            Assert.InRange(Vector3.Distance(rig.LeftHand.position, Program.Grip(parts, true).position), 0f, 0.12f);
            Assert.InRange(Vector3.Distance(rig.RightHand.position, Program.Grip(parts, false).position), 0f, 0.12f);
            // The rig starts turned 90 degrees across the board, so this half-degree bound checks
            // that the mod turned the body to face along the scooter.
            Assert.InRange(Vector3.Angle(Vector3.ProjectOnPlane(rig.Pelvis.forward, parts.up), parts.forward), 0f, 0.5f);
            // The solver keeps its own settings once the pose is captured.
            Assert.Null(rig.IK.solvers.leftHand.target);
            Assert.Equal(0f, rig.IK.solvers.pelvis.rotationWeight);
        }

        [Fact]
        public void HoldReplaysTheCaptureAsTheScooterMoves()
        {
            var rig = Mount(1.7f);
            Host.Run(3);
            var parts = ScooterModel.Parts(rig.Board);
            // Positions are kept in the scooter's frame so that the later checks hold wherever the
            // board is moved.
            var hand = parts.InverseTransformPoint(rig.LeftHand.position);
            var ankle = parts.InverseTransformPoint(rig.RightAnkle.position);

            var solver = rig.IK.solvers.leftHand;
            // The hand is given a goal 1 m above it at full weight, and the test expects the
            // captured pose to keep the hand where it was.
            solver.IKPosition = rig.LeftHand.position + Vector3.up;
            solver.IKPositionWeight = 1f;
            rig.IK.UpdateSolver();
            Near(hand, parts.InverseTransformPoint(rig.LeftHand.position));

            rig.Board.transform.position += new Vector3(1f, 0f, 2f);
            // This sets the board's rotation outright to 60 degrees about world up, rather than
            // adding to its rotation.
            rig.Board.transform.rotation = Quaternion.AngleAxis(60f, Vector3.up);
            Host.Run(1);
            Near(hand, parts.InverseTransformPoint(rig.LeftHand.position));
            Near(ankle, parts.InverseTransformPoint(rig.RightAnkle.position));

            // The hand is moved directly and the animation's LateUpdate is called, and the hold is
            // expected to put the hand back.
            rig.LeftHand.position += Vector3.up;
            rig.Avatar.Animation.LateUpdate();
            Near(hand, parts.InverseTransformPoint(rig.LeftHand.position));
            Assert.True(RiderPose.Holds(rig.Board));
        }

        [Fact]
        public void ReleaseRestoresTheBodyAndRebindsOnAnotherBoard()
        {
            var rig = Mount(1.7f);
            Host.Run(3);
            var parts = ScooterModel.Parts(rig.Board);
            var targets = new List<Transform>();
            // Only direct children named with the prefix "Rider " are counted, and seven are
            // expected while the rider is held.
            for (var i = 0; i < parts.childCount; i++)
            {
                if (parts.GetChild(i).name.StartsWith("Rider ")) targets.Add(parts.GetChild(i));
            }
            Assert.Equal(7, targets.Count);

            rig.Player.ActiveSkateboard = null;
            Host.Run(1);
            Assert.False(RiderPose.Holds(rig.Board));
            Assert.False(rig.IK.enabled);
            // The transforms are still live references, so Assert.Null would fail. == uses the
            // Object operator, which is true for a destroyed object.
            Assert.All(targets, t => Assert.True(t == null));
            // Exact zeros mean every bone is back at its built pose, not only close to it.
            Assert.Equal((0f, 0f), rig.OffsetFromBind());

            rig.Player.ActiveSkateboard = rig.Board;
            Host.Run(3);
            var other = new GameObject("Other Skateboard").AddComponent<Skateboard>();
            other.transform.position = rig.Board.transform.position + new Vector3(0.3f, 0f, 0f);
            // The rider switches straight to a second board 0.3 m aside without getting off first,
            // and the old board must be released and the new one bound.
            rig.Player.ActiveSkateboard = other;
            Host.Run(3);
            Assert.False(RiderPose.Holds(rig.Board));
            Assert.True(RiderPose.Holds(other));
            Assert.True(rig.IK.enabled);
        }

        [Fact]
        public void FailureOnShouldersOneAboveTheOtherWarnsAndLeavesTheRigAlone()
        {
            var rig = Host.AddRider(1.7f);
            // Lying on its side, the body's shoulders stand one above the other.
            rig.Player.transform.rotation = rig.Player.transform.rotation * Quaternion.AngleAxis(90f, Vector3.forward);
            rig.Player.ActiveSkateboard = rig.Board;
            var log = new StringWriter();
            var console = Console.Out;
            // Output is captured only during the run, and finally restores it, so a throwing Run
            // cannot leave the console redirected.
            Console.SetOut(log);
            try
            {
                Host.Run(3);
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("Electric Scooter: the rider keeps the skateboard stance: the shoulders are not level", log.ToString());
            Assert.False(RiderPose.Holds(rig.Board));
            // These checks expect a refused rider to leave no trace: the bar is not raised, the
            // bones are at their bind pose, and the solver settings are as built.
            Assert.Equal(0f, Rise(rig));
            Assert.Equal((0f, 0f), rig.OffsetFromBind());
            Assert.Null(rig.IK.solvers.leftFoot.target);
            Assert.Equal(0f, rig.IK.solvers.leftFoot.IKPositionWeight);
            Assert.Equal(1f, rig.IK.solvers.spine.IKPositionWeight);
        }

        [Fact]
        public void HandlebarRiseIsHeldBetweenItsBounds()
        {
            // Both heights lie outside the range, so the rise is expected to clamp to 0.4 and
            // 0.15, the bounds the first test allows.
            var tall = Mount(2.4f);
            var small = Mount(1.2f);
            Host.Run(3);
            Assert.Equal(0.4f, Rise(tall), 4);
            Assert.Equal(0.15f, Rise(small), 4);
        }

        [Fact]
        public void TrackBindsNothingWithoutALeftGripOrWithThePelvisOutsideTheAvatar()
        {
            var gripless = Host.AddRider(1.7f);
            // The left grip is destroyed before the rider mounts, so Program.Grip finds none on
            // that side.
            UnityEngine.Object.Destroy(Program.Grip(ScooterModel.Parts(gripless.Board), true).gameObject);
            gripless.Player.ActiveSkateboard = gripless.Board;
            var outside = Host.AddRider(1.7f);
            // The pelvis is reparented to the player with its world pose kept, so it is no longer
            // under the avatar.
            outside.Pelvis.SetParent(outside.Player.transform, true);
            outside.Player.ActiveSkateboard = outside.Board;
            Host.Run(3);

            foreach (var rig in new[] { gripless, outside })
            {
                Assert.False(RiderPose.Holds(rig.Board));
                Assert.False(rig.IK.enabled);
            }
        }
    }
}
