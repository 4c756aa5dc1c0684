/*
 * Drives the mod from outside the game. It builds a rider rig for each height and puts each on its
 * own board, then prints each rider's grip reach, ankle positions and heading in the scooter's
 * frame. It then moves and turns every board and prints reach again. Last, it clears every
 * ActiveSkateboard and reports how far the bones are from their bind pose and whether IK is still
 * on. Every measurement is taken in the transform that ScooterModel.Parts returns for the board.
 */
using System;
using System.Globalization;
using System.Linq;
using ElectricScooter;
using UnityEngine;

namespace Example
{
    // Puts a rider of each height given (1.6 and 1.9 when none is) on a board, lets the mod
    // pose them, moves and turns the boards, gets them off, and prints what it measured.
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Under the invariant culture, float.Parse reads "1.6" with a dot, and the printed
            // numbers use a dot on any machine locale.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // Each argument is read as a height in metres, and an argument that is not a number
            // makes float.Parse throw.
            var heights = args.Length > 0 ? args.Select(float.Parse).ToArray() : new[] { 1.6f, 1.9f };
            Host.Load();
            var rigs = heights.Select(Host.AddRider).ToArray();
            // The mod's late update binds any listed player whose ActiveSkateboard is set and not
            // yet held, so this assignment alone is what mounts each rider.
            foreach (var rig in rigs) rig.Player.ActiveSkateboard = rig.Board;
            Host.Run(3);

            for (var i = 0; i < rigs.Length; i++)
            {
                var rig = rigs[i];
                var parts = ScooterModel.Parts(rig.Board);
                Console.WriteLine($"Rider {i + 1}, {heights[i]} m tall:");
                // The rise is the left grip's local height less ScooterModel.BarHeight, so 0 means
                // the bar stands where the model put it.
                Console.WriteLine($"  handlebar raised by {Grip(parts, true).localPosition.y - ScooterModel.BarHeight:F3}");
                PrintReach(rig, parts);
                Console.WriteLine($"  ankles in the scooter's frame: left {parts.InverseTransformPoint(rig.LeftAnkle.position)}, right {parts.InverseTransformPoint(rig.RightAnkle.position)}");
                // The pelvis forward is flattened onto the deck plane first, so body tilt does not
                // count. Then 0 means facing along the scooter, and the sign follows the scooter's
                // up axis.
                var facing = Vector3.SignedAngle(Vector3.ProjectOnPlane(rig.Pelvis.forward, parts.up), parts.forward, parts.up);
                Console.WriteLine($"  body turned {facing:F1} degrees from the scooter's forward");
            }

            foreach (var rig in rigs)
            {
                // The 35 degree turn about world up is applied on top of the board's present
                // rotation, not in place of it.
                rig.Board.transform.position += new Vector3(0.5f, 0f, 2f);
                rig.Board.transform.rotation = Quaternion.AngleAxis(35f, Vector3.up) * rig.Board.transform.rotation;
            }
            Host.Run(2);
            Console.WriteLine("After the boards moved 2 m and turned 35 degrees:");
            foreach (var rig in rigs) PrintReach(rig, ScooterModel.Parts(rig.Board));

            // Clearing ActiveSkateboard is the dismount, which the next run lets the mod act on.
            foreach (var rig in rigs) rig.Player.ActiveSkateboard = null;
            Host.Run(1);
            Console.WriteLine("After the riders got off:");
            foreach (var rig in rigs)
            {
                // Both numbers are maxima over all bones, so 0 and 0 means the rig is exactly as
                // it was built.
                var (distance, angle) = rig.OffsetFromBind();
                Console.WriteLine($"  bones off their bind pose by at most {distance:F4} m and {angle:F2} degrees; IK {(rig.IK.enabled ? "on" : "off")}");
            }
        }

        private static void PrintReach(Rig rig, Transform parts)
        {
            Console.WriteLine($"  wrists from their grips: left {Vector3.Distance(rig.LeftHand.position, Grip(parts, true).position):F3}, right {Vector3.Distance(rig.RightHand.position, Grip(parts, false).position):F3}");
        }

        // The grip on the left, at negative local x, or on the right.
        public static Transform Grip(Transform parts, bool left)
        {
            // Only direct children of parts are searched. The test reads as (x < 0) == left, so a
            // grip at exactly x = 0 counts as the right one. The first match is returned, or null
            // when that side has none.
            for (var i = 0; i < parts.childCount; i++)
            {
                var child = parts.GetChild(i);
                if (child.name == "Grip" && child.localPosition.x < 0f == left) return child;
            }
            return null;
        }
    }
}
