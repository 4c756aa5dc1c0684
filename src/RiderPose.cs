/*
 * Poses a scooter rider by hooking the game's biped IK solve and its avatar animation through
 * Harmony. Track registers a Rider, keyed by the body IK's instance id, once the grips, hands,
 * pelvis and shoulders are found. On that body's next solve, the prefix sets pelvis, foot, knee
 * and hand targets. The postfix then straightens the legs, leans the spine, raises the handlebar,
 * runs its own two-bone pass, curls the fingers and captures every bone under the pelvis relative
 * to the scooter. From then on the prefix, the animation postfix and LateTick reapply that capture
 * instead of solving. Solver settings are saved around that one solve, and any failure puts the
 * bones back and marks the rider so it is not tried again.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Skating;
using S1Shared;

// The scooter rider, posed on top of the game's own skateboard solver.
//
// The scooter frame has +z along the board, +y up and -x toward the left grip.
// The first solve on the board is posed by hand and captured relative to the
// scooter; every later frame reapplies that capture instead of solving again.
namespace ElectricScooter
{
    internal static class RiderPose
    {
        /// <summary>
        /// Degrees the first spine bone is turned about the scooter's right axis after the solve.
        /// </summary>
        private const float Lean = 2f;
        /// <summary>
        /// Degrees the wrist's forward is turned about the scooter's right axis in
        /// Hand.WristRotation.
        /// </summary>
        private const float GripTilt = 10f;
        /// <summary>
        /// Lower and upper bounds on the value passed to ScooterModel.RaiseHandlebar. A demand of
        /// 0.05 is raised to 0.15, and a demand of 0.5 is cut to 0.4.
        /// </summary>
        private const float MinRise = 0.15f;
        private const float MaxRise = 0.4f;
        /// <summary>
        /// Distance the palm's contact point is pulled back from the grip along the scooter's
        /// forward; BarRise is given the same distance forward.
        /// </summary>
        private const float Pullback = 0.02f;
        /// <summary>
        /// Ankle targets in the scooter frame: the left at (-0.025, h, 0.16) and the right at
        /// (0.025, h, -0.16), so the feet stand 0.32 apart along the board with the left one ahead.
        /// </summary>
        private const float AnkleX = 0.025f;
        private const float AnkleZ = 0.16f;

        /// <summary>
        /// Riders keyed by the BipedIK instance id, which is also how the solve patches find
        /// theirs.
        /// </summary>
        private static readonly Dictionary<int, Rider> Riders = new Dictionary<int, Rider>();
        /// <summary>
        /// Scratch list reused by LateTick, so that riders are removed only after the dictionary
        /// has been enumerated.
        /// </summary>
        private static readonly List<int> Gone = new List<int>();
        /// <summary>
        /// Set by the first call to Warn; later warnings are dropped.
        /// </summary>
        private static bool _warned;

        // Binds a body's IK to the scooter's grips. A body already tracking
        // this board is left alone; one tracking another board is released.
        public static void Track(Player player, Skateboard board, Transform parts)
        {
            // Any exception leaves the body unregistered, so the game's solve runs as usual.
            try
            {
                var avatar = player.Avatar;
                var ik = avatar != null ? avatar.InChildren<AvatarIKController>() : null;
                var body = ik != null ? ik.BodyIK : null;
                // With no avatar, IK controller, solvers or references there is nothing to pose,
                // and the call returns without registering anything.
                if (avatar == null || body == null || body.solvers == null || body.references == null) return;

                var id = body.GetInstanceID();
                // Keeping the existing rider for the same board preserves its captured pose;
                // replacing it would throw that capture away and solve the stance again.
                if (Riders.TryGetValue(id, out Rider old))
                {
                    if (old.Board != null && old.Board.GetInstanceID() == board.GetInstanceID()) return;
                    // Dispose puts the old board's bones back to their starting pose and destroys
                    // its target objects before the new rider is made.
                    old.Dispose();
                    Riders.Remove(id);
                }

                Transform leftGrip = null, rightGrip = null;
                // Direct children named "Grip" are sorted by the sign of their local x, matching
                // the frame where -x is the left grip. With more than one per side, the last one
                // found wins.
                for (int i = 0; i < parts.childCount; i++)
                {
                    var child = parts.GetChild(i);
                    if (child.name != "Grip") continue;
                    if (child.localPosition.x < 0.0f) leftGrip = child;
                    else rightGrip = child;
                }
                var pelvis = body.references.pelvis;
                var leftHand = body.solvers.leftHand?.bone3?.transform;
                var rightHand = body.solvers.rightHand?.bone3?.transform;
                // Every piece the later solve reads must exist, and the pelvis must sit under the
                // avatar's root, or the rider is not registered.
                if (leftGrip == null || rightGrip == null || pelvis == null ||
                    leftHand == null || rightHand == null ||
                    avatar.LeftShoulder == null || avatar.RightShoulder == null ||
                    !Below(pelvis, avatar.transform))
                    return;

                var rider = new Rider(player, board, parts, body, leftGrip, rightGrip, pelvis);
                // Palm frames and contact offsets are measured once, from the hands as they stand
                // at this moment, and reused on every aim.
                rider.LeftPalm = Hand.PalmFrame(leftHand, true);
                rider.RightPalm = Hand.PalmFrame(rightHand, false);
                rider.LeftContact = Hand.ContactOffset(leftHand, rider.LeftPalm);
                rider.RightContact = Hand.ContactOffset(rightHand, rider.RightPalm);

                // The IK is switched on only when it was off, and EnabledIK records this so
                // Dispose switches it off again.
                if (!body.enabled)
                {
                    rider.EnabledIK = true;
                    body.enabled = true;
                }
                Riders.Add(id, rider);
            }
            catch (Exception e)
            {
                Warn("the rider keeps the skateboard stance: " + e.Message);
            }
        }

        /// <summary>
        /// Walks the parent chain starting from t's parent, so t itself being root gives false.
        /// </summary>
        private static bool Below(Transform t, Transform root)
        {
            var id = root.GetInstanceID();
            for (var p = t.parent; p != null; p = p.parent)
            {
                if (p.GetInstanceID() == id) return true;
            }
            return false;
        }

        // True while a captured rider pose is held on this board.
        public static bool Holds(Skateboard board)
        {
            // Compares board instance ids rather than references, as the rest of the file does.
            if (Riders.Count == 0) return false;
            var id = board.GetInstanceID();
            foreach (var r in Riders.Values)
            {
                if (r.Snapshot.Captured && r.Board != null && r.Board.GetInstanceID() == id)
                    return true;
            }
            return false;
        }

        public static void LateTick()
        {
            // Runs only the already-captured riders; a rider still waiting for its first solve is
            // left untouched here.
            if (Riders.Count == 0) return;

            Gone.Clear();
            foreach (var kv in Riders)
            {
                var rider = kv.Value;
                try
                {
                    // A rider that has left the board, ragdolled or failed is queued for disposal
                    // rather than removed in the middle of the loop.
                    if (!rider.Valid) { Gone.Add(kv.Key); continue; }
                    if (rider.Snapshot.Captured) rider.Snapshot.Apply();
                }
                catch (Exception e)
                {
                    Gone.Add(kv.Key);
                    Warn("the rider's pose was dropped: " + e.Message);
                }
            }
            // Dispose restores bones and destroys the targets after enumeration ends, so the
            // dictionary is never changed while it is being iterated.
            foreach (var id in Gone)
            {
                Riders[id].Dispose();
                Riders.Remove(id);
            }
        }

        /// <summary>
        /// Harmony prefix result: true lets UpdateSolver run and false skips it. Unknown or failed
        /// bodies always get true and solve as the game would.
        /// </summary>
        private static bool BeforeSolve(BipedIK ik)
        {
            if (Riders.Count == 0 || !Riders.TryGetValue(ik.GetInstanceID(), out Rider rider) || rider.Failed) return true;
            // Solving is cleared only by RestoreSolver in the postfix. Finding it still set means
            // the last solve started by this prefix never reached the postfix, so the rider gives
            // up.
            if (rider.Solving) { rider.Fail("the IK solve failed"); return true; }
            if (!rider.Valid) return true;

            // Every frame on the board is posed from the capture that first placed
            // it, and the solver is skipped.
            if (rider.Snapshot.Captured) { rider.Snapshot.Apply(); return false; }

            try
            {
                // Settings are saved before anything is written, so RestoreSolver can undo Stance
                // and AimHands. Solving is set after the save, so a save that throws leaves
                // nothing to restore.
                rider.SaveSolver();
                rider.Solving = true;
                Stance(rider);
                AimHands(rider);
            }
            catch (Exception e)
            {
                rider.Fail(e.Message);
            }
            // The solver runs even after a failure here; Fail has already restored its settings.
            return true;
        }

        private static void AfterSolve(BipedIK ik)
        {
            // Acts only on a solve that BeforeSolve started for a rider; every other BipedIK
            // passes straight through.
            if (Riders.Count == 0 || !Riders.TryGetValue(ik.GetInstanceID(), out Rider rider) || !rider.Solving) return;
            try
            {
                var solvers = ik.solvers;
                var parts = rider.Parts;

                // The pelvis moves after the main solve, so the foot targets are set again and the
                // legs re-solved below to match it.
                StraightenLegs(rider);

                // The rider leans back over the board.
                var spine = ik.references.spine;
                if (spine != null && spine.Length > 0 && spine[0] != null)
                    spine[0].rotation = Quaternion.AngleAxis(Lean, parts.right) * spine[0].rotation;

                // Foot targets and knee goals are reapplied, the game's limb solvers run, and then
                // TwoBone finishes each leg so the ankle lands on its target with the knee bent
                // toward its goal.
                SetFoot(solvers.leftFoot, rider.LeftFoot);
                SetFoot(solvers.rightFoot, rider.RightFoot);
                SetKnees(rider);
                solvers.leftFoot.Update();
                solvers.rightFoot.Update();
                TwoBone(solvers.leftFoot, rider.LeftFoot, rider.LeftKnee);
                TwoBone(solvers.rightFoot, rider.RightFoot, rider.RightKnee);

                // Hands are aimed first so BarRise measures the grips where they now stand. The
                // demand is the larger of MinRise and each arm's need, then capped at MaxRise.
                AimHands(rider);
                var push = parts.forward * Pullback;
                var needed = Mathf.Max(
                    MinRise,
                    BarRise(solvers.leftHand, rider.LeftHand, parts.up, push),
                    BarRise(solvers.rightHand, rider.RightHand, parts.up, push));
                ScooterModel.RaiseHandlebar(parts, Mathf.Min(needed, MaxRise));

                // Aimed again after RaiseHandlebar, so the hand targets are read from the grips'
                // positions at that point before the arms are solved.
                AimHands(rider);
                solvers.leftHand.Update();
                solvers.rightHand.Update();
                TwoBone(solvers.leftHand, rider.LeftHand, null);
                TwoBone(solvers.rightHand, rider.RightHand, null);
                // A finger failure only warns: Curl has already put the finger joints back, and
                // the pose is still captured below.
                try
                {
                    Hand.Curl(solvers.leftHand.bone3.transform, rider.LeftPalm);
                    Hand.Curl(solvers.rightHand.bone3.transform, rider.RightPalm);
                }
                catch (Exception e)
                {
                    Warn("the rider's fingers stay straight: " + e.Message);
                }

                // The finished pose is stored relative to the scooter and becomes the pose for
                // every later frame on this board.
                rider.Snapshot.Capture();
            }
            catch (Exception e)
            {
                // On failure the handlebar rise is reset to zero before Fail restores the bones.
                ScooterModel.RaiseHandlebar(rider.Parts, 0.0f);
                rider.Fail(e.Message);
            }
            finally
            {
                // Runs on success too, so the game's solver settings are back in place whether the
                // pose was captured or not.
                rider.RestoreSolver();
            }
        }

        /// <summary>
        /// Builds the targets for the first solve: the pelvis turned to face along the board, both
        /// feet on the deck at one height with matching toe direction, and knee goals ahead of the
        /// feet.
        /// </summary>
        private static void Stance(Rider rider)
        {
            var solvers = rider.IK.solvers;
            var avatar = rider.Player.Avatar;
            var parts = rider.Parts;
            var up = parts.up;
            var pelvis = solvers.pelvis.transform;
            var leftAnkle = solvers.leftFoot.bone3.transform;
            var rightAnkle = solvers.rightFoot.bone3.transform;

            // The body's forward is measured once against the shoulders and kept
            // as a direction in the pelvis's own frame; the pelvis is then turned
            // so that forward lies along the board.
            if (!rider.Calibrated)
            {
                // The left-to-right shoulder line is flattened onto the deck plane and crossed
                // with up to give the horizontal direction the body faces. Shoulders lined up
                // along the scooter's up leave a near-zero vector, which normalizes to zero and is
                // rejected.
                var across = Vector3.ProjectOnPlane(avatar.RightShoulder.position - avatar.LeftShoulder.position, up);
                across = Vector3.Cross(across.normalized, up);
                var forward = across.normalized;
                if (forward.sqrMagnitude < 0.5f)
                    throw new InvalidOperationException("the shoulders are not level");
                // Stored in the pelvis's own frame, so the body's forward can be read back from
                // the pelvis rotation on any frame without the shoulders.
                rider.PelvisForward = Quaternion.Inverse(pelvis.rotation) * forward;
                rider.Calibrated = true;
            }

            var body = Vector3.ProjectOnPlane(pelvis.rotation * rider.PelvisForward, up).normalized;
            var frame = Vector3.ProjectOnPlane(parts.forward, up).normalized;
            // Signed turn about up from the body's forward to the board's. A body facing 90° to
            // the right of the board gets a yaw of -90°, which turns it onto the board.
            var yaw = Quaternion.AngleAxis(Vector3.SignedAngle(body, frame, up), up);

            // Spine IK is switched off for this solve; SaveSolver kept its weight and
            // RestoreSolver puts it back.
            if (solvers.spine != null) solvers.spine.IKPositionWeight = 0.0f;

            // Both feet stand at the lower ankle's height above the board, and
            // both toes point the way the lower foot's toes point.
            var leftHeight = parts.InverseTransformPoint(leftAnkle.position).y;
            var rightHeight = parts.InverseTransformPoint(rightAnkle.position).y;
            // Height of the lower ankle in the scooter frame, clamped to 0.03–0.2. Ankles at 0.25
            // and 0.12 give 0.12, and both at 0.01 give 0.03.
            var height = Mathf.Clamp(Mathf.Min(leftHeight, rightHeight), 0.03f, 0.2f);

            var leftRotation = yaw * leftAnkle.rotation;
            var rightRotation = yaw * rightAnkle.rotation;

            // The lower ankle's toe offset is the reference. Each foot is turned so its own toe
            // offset points the same way, then yawed with the body. Feet with no toes keep only
            // the yaw.
            var toeOut = Toes(leftHeight <= rightHeight ? leftAnkle : rightAnkle);
            var leftToeOut = Toes(leftAnkle);
            var rightToeOut = Toes(rightAnkle);
            if (toeOut.sqrMagnitude > 1e-6f)
            {
                if (leftToeOut.sqrMagnitude > 1e-6f)
                    leftRotation = yaw * Quaternion.FromToRotation(leftToeOut, toeOut) * leftAnkle.rotation;
                if (rightToeOut.sqrMagnitude > 1e-6f)
                    rightRotation = yaw * Quaternion.FromToRotation(rightToeOut, toeOut) * rightAnkle.rotation;
            }

            // The pelvis target carries rotation only: position weight is 0, so the solver turns
            // the pelvis by the yaw without moving it.
            rider.PelvisTarget.position = pelvis.position;
            rider.PelvisTarget.rotation = yaw * pelvis.rotation;
            solvers.pelvis.target = rider.PelvisTarget;
            solvers.pelvis.positionWeight = 0f;
            solvers.pelvis.rotationWeight = 1f;
            solvers.pelvis.rotationOffset = Vector3.zero;

            rider.LeftFoot.position = parts.TransformPoint(new Vector3(-AnkleX, height, AnkleZ));
            rider.RightFoot.position = parts.TransformPoint(new Vector3(AnkleX, height, -AnkleZ));
            rider.LeftFoot.rotation = leftRotation;
            rider.RightFoot.rotation = rightRotation;
            SetFoot(solvers.leftFoot, rider.LeftFoot);
            SetFoot(solvers.rightFoot, rider.RightFoot);
            SetKnees(rider);
        }

        // The offset from the ankle to its first toe bone. A chain with no toes
        // reports nothing, and the foot then keeps the orientation it was given.
        private static Vector3 Toes(Transform ankle)
        {
            // Returns the first transform, in GetComponentsInChildren order, whose name contains
            // "toe", as a world-space offset from the ankle.
            foreach (var t in UnityQuery.GetComponentsInChildren<Transform>(ankle, true))
            {
                if (t != null && t.GetInstanceID() != ankle.GetInstanceID() &&
                    t.name.IndexOf("toe", StringComparison.OrdinalIgnoreCase) >= 0)
                    return t.position - ankle.position;
            }
            return Vector3.zero;
        }

        /// <summary>
        /// Gives the limb full position and rotation weight toward the target and turns off
        /// maintained rotation, so the target alone decides the foot.
        /// </summary>
        private static void SetFoot(IKSolverLimb limb, Transform target)
        {
            limb.target = target;
            limb.IKPosition = target.position;
            limb.IKRotation = target.rotation;
            limb.IKPositionWeight = 1f;
            limb.IKRotationWeight = 1f;
            limb.maintainRotationWeight = 0f;
        }

        // The knee bend goals sit ahead of and above each foot.
        private static void SetKnees(Rider rider)
        {
            var up = rider.Parts.up;
            // Each knee goal sits 0.55 ahead of and 0.45 above its foot along the scooter's axes,
            // so both knees bend forward over the board.
            rider.LeftKnee.position = rider.LeftFoot.position + rider.Parts.forward * 0.55f + up * 0.45f;
            rider.RightKnee.position = rider.RightFoot.position + rider.Parts.forward * 0.55f + up * 0.45f;
            foreach (var (limb, goal) in new[] { (rider.IK.solvers.leftFoot, rider.LeftKnee), (rider.IK.solvers.rightFoot, rider.RightKnee) })
            {
                // Goal mode with full weight makes the solver bend each knee toward its goal
                // transform.
                limb.bendGoal = goal;
                limb.bendModifier = IKSolverLimb.BendModifier.Goal;
                limb.bendModifierWeight = 1f;
            }
        }

        // The wrist sits at the grip tilt, and the solve target is the top of
        // the grip minus the contact vector the hand carries in the wrist's
        // frame, so each palm lands on its grip.
        private static void AimHands(Rider rider)
        {
            var parts = rider.Parts;
            var solvers = rider.IK.solvers;
            foreach (var (limb, grip, target, palm, contact) in new[]
                     { (solvers.leftHand, rider.LeftGrip, rider.LeftHand, rider.LeftPalm, rider.LeftContact),
                       (solvers.rightHand, rider.RightGrip, rider.RightHand, rider.RightPalm, rider.RightContact) })
            {
                // The wrist rotation is the one that brings the palm frame into line with the
                // grip: palm facing down the scooter's up, fingers along the tilted forward.
                var wrist = Hand.WristRotation(parts, palm, GripTilt);
                // The grip is treated as a cylinder whose diameter is the larger of its world x
                // and z scale. A scale of 0.04 gives a radius of 0.02, so the contact point sits
                // 0.02 above the grip's centre and 0.02 behind it.
                var radius = Mathf.Max(Mathf.Abs(grip.lossyScale.x), Mathf.Abs(grip.lossyScale.z)) * 0.5f;
                var point = grip.position + parts.up * radius - parts.forward * Pullback;
                target.rotation = wrist;
                // Moving the target back by the rotated contact vector places the hand bone so
                // that bone position + wrist * contact equals the point on the grip.
                target.position = point - wrist * contact;
                limb.target = target;
                limb.IKPosition = target.position;
                limb.IKRotation = wrist;
                limb.IKPositionWeight = 1f;
                limb.IKRotationWeight = 1f;
                limb.maintainRotationWeight = 0f;
            }
        }

        // Moves the pelvis over the feet, then along the board's vertical to
        // where the shorter leg just reaches its foot target.
        private static void StraightenLegs(Rider rider)
        {
            var solvers = rider.IK.solvers;
            var pelvis = solvers.pelvis.transform;
            var up = rider.Parts.up;
            var left = solvers.leftFoot; var right = solvers.rightFoot;
            // First shift: the pelvis moves horizontally by the gap between the hip midpoint and
            // the foot-target midpoint, so the hips sit over the feet.
            var upper = (left.bone1.transform.position + right.bone1.transform.position) * 0.5f;
            var lower = (rider.LeftFoot.position + rider.RightFoot.position) * 0.5f;
            pelvis.position += Vector3.ProjectOnPlane(lower - upper, up);

            // For each leg, Reach gives how high the hip may stand above the foot, and the dot
            // term gives how high it stands now; their sum is the move needed. The smaller move
            // wins. With a leg of 0.9, 0.3 of horizontal offset and the hip now 0.7 above the
            // foot, the move is 0.849 - 0.7 = 0.149 up.
            var reach = Mathf.Min(
                Reach(left, rider.LeftFoot.position, up, 0.9999f) + Vector3.Dot(rider.LeftFoot.position - left.bone1.transform.position, up),
                Reach(right, rider.RightFoot.position, up, 0.9999f) + Vector3.Dot(rider.RightFoot.position - right.bone1.transform.position, up));
            pelvis.position += up * reach;
        }

        /// <summary>
        /// Height above target at which the limb's root is exactly the stretched chain length away.
        /// A horizontal offset longer than the chain gives 0.
        /// </summary>
        private static float Reach(IKSolverLimb limb, Vector3 target, Vector3 up, float stretch)
        {
            var root = limb.bone1.transform.position;
            var mid = limb.bone2.transform.position;
            var end = limb.bone3.transform.position;
            // A stretch just under 1 keeps the leg a hair short of straight.
            var length = (Vector3.Distance(root, mid) + Vector3.Distance(mid, end)) * stretch;
            var drop = Vector3.ProjectOnPlane(root - target, up).sqrMagnitude;
            return Mathf.Sqrt(Mathf.Max(0.0f, length * length - drop));
        }

        // How far the grip must rise for the arm to reach it without
        // overstretching; nothing is demanded when the grip lies beyond the
        // arm's horizontal reach.
        private static float BarRise(IKSolverLimb limb, Transform target, Vector3 up, Vector3 fit)
        {
            var root = limb.bone1.transform.position;
            var mid = limb.bone2.transform.position;
            var end = limb.bone3.transform.position;
            // The arm length is cut to 97% so the elbow keeps some bend.
            var length = (Vector3.Distance(root, mid) + Vector3.Distance(mid, end)) * 0.97f;
            var to = target.position + fit - root;
            var drop = Vector3.ProjectOnPlane(to, up).sqrMagnitude;
            if (drop >= length * length) return 0.0f;
            // The target may lie at most sqrt(L² - d²) below the shoulder. With L = 0.6 and d² =
            // 0.2 that is 0.4; a grip 0.55 below needs a rise of 0.15, and one 0.3 below needs
            // none.
            return Mathf.Max(0.0f, -Mathf.Sqrt(length * length - drop) - Vector3.Dot(to, up));
        }

        // A two-bone solve for the poses set after the main solve: aligning
        // each bone to the next along the limb's bend plane, then giving the
        // end the target's rotation.
        private static void TwoBone(IKSolverLimb limb, Transform target, Transform bendGoal)
        {
            var root = limb.bone1?.transform;
            var mid = limb.bone2?.transform;
            var end = limb.bone3?.transform;
            if (root == null || mid == null || end == null)
                throw new InvalidOperationException("the limb rig is incomplete");

            // The bend plane comes from the bend goal and target when a goal is given, otherwise
            // from the limb's current bend. A flat result falls back to the solver's bendNormal.
            var normal = bendGoal != null ? Vector3.Cross(bendGoal.position - root.position, target.position - root.position) : Vector3.Cross(mid.position - root.position, end.position - mid.position);
            if (normal.sqrMagnitude < 1e-6f) normal = limb.bendNormal;
            var a = Vector3.Distance(root.position, mid.position);
            var b = Vector3.Distance(mid.position, end.position);
            var toTarget = target.position - root.position;
            // A bone shorter than 1e-4, a target on the root, or no bend plane cannot be solved,
            // and the throw is caught by AfterSolve's handler.
            if (normal.sqrMagnitude < 1e-6f || a < 1e-4f || b < 1e-4f || toTarget.sqrMagnitude < 1e-6f)
                throw new InvalidOperationException("the limb cannot bend");

            var dir = toTarget.normalized;
            // The reach is clamped inside the triangle inequality so a triangle always exists; a
            // target beyond reach leaves the limb nearly straight and pointing at it.
            var length = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(a - b) + 0.0001f, a + b - 0.0001f);
            var side = Vector3.Cross(dir, normal).normalized;
            if (side.sqrMagnitude < 0.5f) throw new InvalidOperationException("the limb has no bend direction");

            // Law of cosines: along is how far the middle joint sits along the root-to-target
            // line, and height is how far it sits off that line. With bones 0.3 and 0.25 and a
            // reach of 0.4, along is 0.234 and height is 0.187.
            var along = (a * a - b * b + length * length) / (2.0f * length);
            var height = Mathf.Sqrt(Mathf.Max(0.0f, a * a - along * along));
            var joint = root.position + dir * along + side * height;
            var tip = root.position + dir * length;

            // The root turns first, which carries the middle and end bones with it. The middle
            // then turns using the end's updated position, so the tip lands on the target.
            root.rotation = Quaternion.FromToRotation(mid.position - root.position, joint - root.position) * root.rotation;
            mid.rotation = Quaternion.FromToRotation(end.position - mid.position, tip - mid.position) * mid.rotation;
            // The end bone takes the target's rotation outright.
            end.rotation = target.rotation;
        }

        // Only the first warning is logged.
        private static void Warn(string message)
        {
            // Only the first warning is logged for as long as this class is loaded; later messages
            // are dropped.
            if (_warned) return;
            _warned = true;
            MelonLogger.Warning("Electric Scooter: " + message);
        }

        /// <summary>
        /// Wraps every BipedIK solve: the prefix can skip it for a captured rider, and the postfix
        /// finishes a first solve.
        /// </summary>
        [HarmonyPatch(typeof(BipedIK), "UpdateSolver")]
        private static class Solve
        {
            private static bool Prefix(BipedIK __instance) { return BeforeSolve(__instance); }
            private static void Postfix(BipedIK __instance) { AfterSolve(__instance); }
        }

        // Reapplies a rider's captured pose after its avatar's animation runs.
        [HarmonyPatch(typeof(AvatarAnimation), "LateUpdate")]
        private static class Animated
        {
            /// <summary>
            /// Stops at the first captured rider driven by this animation component. A rider that
            /// is no longer valid is skipped without reapplying its pose.
            /// </summary>
            private static void Postfix(AvatarAnimation __instance)
            {
                if (Riders.Count == 0) return;
                var id = __instance.GetInstanceID();
                foreach (var r in Riders.Values)
                {
                    if (r.AnimationID != id || !r.Snapshot.Captured) continue;
                    try { if (r.Valid) r.Snapshot.Apply(); }
                    catch (Exception e) { Warn("the rider's pose was not applied: " + e.Message); }
                    return;
                }
            }
        }

        /// <summary>
        /// Copy of every limb setting the rider writes, taken before the first solve so Restore can
        /// put each one back.
        /// </summary>
        private readonly struct LimbState
        {
            private readonly Transform _target, _bendGoal;
            private readonly float _positionWeight, _rotationWeight, _maintainRotation, _bendWeight;
            private readonly Vector3 _position, _bendNormal;
            private readonly Quaternion _rotation;
            private readonly IKSolverLimb.BendModifier _bendModifier;

            public LimbState(IKSolverLimb limb)
            {
                _target = limb.target;
                _positionWeight = limb.IKPositionWeight;
                _rotationWeight = limb.IKRotationWeight;
                _position = limb.IKPosition;
                _rotation = limb.IKRotation;
                _maintainRotation = limb.maintainRotationWeight;
                _bendGoal = limb.bendGoal;
                _bendModifier = limb.bendModifier;
                _bendWeight = limb.bendModifierWeight;
                _bendNormal = limb.bendNormal;
            }

            public void Restore(IKSolverLimb limb)
            {
                limb.target = _target;
                limb.IKPositionWeight = _positionWeight;
                limb.IKRotationWeight = _rotationWeight;
                limb.IKPosition = _position;
                limb.IKRotation = _rotation;
                limb.maintainRotationWeight = _maintainRotation;
                limb.bendGoal = _bendGoal;
                limb.bendModifier = _bendModifier;
                limb.bendModifierWeight = _bendWeight;
                limb.bendNormal = _bendNormal;
            }
        }

        /// <summary>
        /// Per-body state: the board and grips it rides, the IK it drives, the target objects for
        /// the solve, the hand measurements and the captured pose.
        /// </summary>
        private sealed class Rider
        {
            public readonly Player Player;
            public readonly Skateboard Board;
            public readonly Transform Parts;
            public readonly Transform LeftGrip;
            public readonly Transform RightGrip;
            public readonly BipedIK IK;
            public readonly int AnimationID;
            public readonly Snapshot Snapshot;
            /// <summary>
            /// Target objects created under the scooter parts, so they move with the scooter. They
            /// are owned by this rider and destroyed in Dispose.
            /// </summary>
            public readonly Transform LeftHand, RightHand, PelvisTarget, LeftFoot, RightFoot, LeftKnee, RightKnee;

            public Quaternion LeftPalm, RightPalm;
            public Vector3 LeftContact, RightContact;
            // The body's forward as a direction in the pelvis's own frame,
            // measured against the shoulders on the first solve.
            public Vector3 PelvisForward;
            /// <summary>
            /// Flags: EnabledIK means the IK was switched on by Track; Solving marks a solve
            /// between prefix and postfix; Failed stops any further attempt; Calibrated means
            /// PelvisForward has been measured.
            /// </summary>
            public bool EnabledIK;
            public bool Solving;
            public bool Failed;
            public bool Calibrated;

            private LimbState _leftHand, _rightHand, _leftFoot, _rightFoot;
            private Transform _pelvisTarget;
            private float _pelvisPositionWeight, _pelvisRotationWeight, _spineWeight;
            private Vector3 _pelvisOffset;

            public Rider(Player player, Skateboard board, Transform parts, BipedIK ik, Transform leftGrip, Transform rightGrip, Transform pelvis)
            {
                Player = player;
                Board = board;
                Parts = parts;
                IK = ik;
                LeftGrip = leftGrip;
                RightGrip = rightGrip;
                var animation = player.Avatar.Animation;
                // 0 when the avatar has no animation component; the Animated patch matches riders
                // by this id.
                AnimationID = animation != null ? animation.GetInstanceID() : 0;
                // Built here, before any posing, so the local pose it records is the one Restore
                // goes back to.
                Snapshot = new Snapshot(pelvis, parts);

                LeftHand = Target("Left Hand");
                RightHand = Target("Right Hand");
                PelvisTarget = Target("Pelvis");
                LeftFoot = Target("Left Foot");
                RightFoot = Target("Right Foot");
                LeftKnee = Target("Left Knee");
                RightKnee = Target("Right Knee");
            }

            private Transform Target(string name)
            {
                // Each call makes a new GameObject parented to the scooter parts without keeping
                // its world pose.
                var t = new GameObject("Rider " + name).transform;
                t.SetParent(Parts, false);
                return t;
            }

            public bool Valid
            {
                get
                {
                    // A rider stays valid only while it has not failed, its references still
                    // exist, the player is on this same board and the avatar is not ragdolled.
                    if (Failed || Board == null || Parts == null || Player == null || LeftGrip == null || RightGrip == null)
                        return false;
                    var current = Player.ActiveSkateboard;
                    var avatar = Player.Avatar;
                    return current != null && current.GetInstanceID() == Board.GetInstanceID()
                        && avatar != null && !avatar.Ragdolled;
                }
            }

            // The solver settings, restored after each solve.
            public void SaveSolver()
            {
                var solvers = IK.solvers;
                _leftHand = new LimbState(solvers.leftHand);
                _rightHand = new LimbState(solvers.rightHand);
                _leftFoot = new LimbState(solvers.leftFoot);
                _rightFoot = new LimbState(solvers.rightFoot);
                _pelvisTarget = solvers.pelvis.target;
                _pelvisPositionWeight = solvers.pelvis.positionWeight;
                _pelvisRotationWeight = solvers.pelvis.rotationWeight;
                _pelvisOffset = solvers.pelvis.rotationOffset;
                _spineWeight = solvers.spine != null ? solvers.spine.IKPositionWeight : 0f;
            }

            public void RestoreSolver()
            {
                // Gated on Solving, so settings are restored only once per SaveSolver; calls from
                // Fail or Dispose after a finished solve do nothing.
                if (!Solving) return;
                Solving = false;
                if (IK == null || IK.solvers == null) return;
                var solvers = IK.solvers;
                _leftHand.Restore(solvers.leftHand);
                _rightHand.Restore(solvers.rightHand);
                _leftFoot.Restore(solvers.leftFoot);
                _rightFoot.Restore(solvers.rightFoot);
                solvers.pelvis.target = _pelvisTarget;
                solvers.pelvis.positionWeight = _pelvisPositionWeight;
                solvers.pelvis.rotationWeight = _pelvisRotationWeight;
                solvers.pelvis.rotationOffset = _pelvisOffset;
                if (solvers.spine != null) solvers.spine.IKPositionWeight = _spineWeight;
            }

            /// <summary>
            /// Order matters: solver settings go back first, then the bones return to the pose
            /// recorded when the rider was made. Failed then makes BeforeSolve let the game solve
            /// normally from now on.
            /// </summary>
            public void Fail(string reason)
            {
                RestoreSolver();
                Snapshot.Restore();
                Failed = true;
                Warn("the rider keeps the skateboard stance: " + reason);
            }

            /// <summary>
            /// Restores solver and bones, switches the IK back off when Track switched it on, and
            /// destroys the target objects.
            /// </summary>
            public void Dispose()
            {
                RestoreSolver();
                Snapshot.Restore();
                if (EnabledIK && IK != null) IK.enabled = false;
                foreach (var t in new[] { LeftHand, RightHand, PelvisTarget, LeftFoot, RightFoot, LeftKnee, RightKnee })
                    if (t != null) UnityEngine.Object.Destroy(t.gameObject);
            }
        }

        /// <summary>
        /// Every transform under the pelvis: its local pose when the rider was made, and after
        /// Capture its pose in the scooter's frame.
        /// </summary>
        private sealed class Snapshot
        {
            private readonly Transform _frame;
            private readonly List<Transform> _bones = new List<Transform>();
            private readonly List<Vector3> _localPositions = new List<Vector3>();
            private readonly List<Vector3> _positions = new List<Vector3>();
            private readonly List<Quaternion> _localRotations = new List<Quaternion>();
            private readonly List<Quaternion> _rotations = new List<Quaternion>();

            public bool Captured { get; private set; }

            public Snapshot(Transform pelvis, Transform frame)
            {
                _frame = frame;
                var all = UnityQuery.GetComponentsInChildren<Transform>(pelvis, true);
                // Sorted from shallowest to deepest so Apply sets parents before children. Setting
                // a parent after its child would move the child off its stored pose.
                all.Sort((a, b) => Depth(a).CompareTo(Depth(b)));
                foreach (var t in all)
                {
                    _bones.Add(t);
                    _localPositions.Add(t.localPosition);
                    _localRotations.Add(t.localRotation);
                }
            }

            private static int Depth(Transform t)
            {
                var d = 0;
                for (var p = t.parent; p != null; p = p.parent) d++;
                return d;
            }

            public void Capture()
            {
                // Positions are stored as points in the scooter frame and rotations relative to
                // its rotation. A bone destroyed by then is recorded as zero and identity.
                var inverse = Quaternion.Inverse(_frame.rotation);
                _positions.Clear();
                _rotations.Clear();
                foreach (var bone in _bones)
                {
                    _positions.Add(bone != null ? _frame.InverseTransformPoint(bone.position) : Vector3.zero);
                    _rotations.Add(bone != null ? inverse * bone.rotation : Quaternion.identity);
                }
                Captured = true;
            }

            /// <summary>
            /// Rebuilds each bone's world pose from the scooter's current transform, so the whole
            /// rider turns and moves with the scooter. Destroyed bones are skipped.
            /// </summary>
            public void Apply()
            {
                if (!Captured || _frame == null) return;
                var rotation = _frame.rotation;
                for (var i = 0; i < _bones.Count; i++)
                {
                    var bone = _bones[i];
                    if (bone == null) continue;
                    bone.SetPositionAndRotation(_frame.TransformPoint(_positions[i]), rotation * _rotations[i]);
                }
            }

            /// <summary>
            /// Puts every bone back to its local pose from construction and clears Captured, so the
            /// next Apply does nothing until another Capture.
            /// </summary>
            public void Restore()
            {
                if (!Captured) return;
                Captured = false;
                for (var i = 0; i < _bones.Count; i++)
                {
                    var bone = _bones[i];
                    if (bone == null) continue;
                    bone.localPosition = _localPositions[i];
                    bone.localRotation = _localRotations[i];
                }
            }
        }

        private static class Hand
        {
            private static readonly string[] Fingers = { "index", "middle", "ring", "little", "thumb" };

            // The palm's frame relative to the hand bone: forward toward the
            // nearest middle (or index) finger bone, up across the palm from the
            // index and little finger bases, or from the thumb. Left and right
            // hands read the fan mirrored.
            public static Quaternion PalmFrame(Transform hand, bool left)
            {
                // Keeps the nearest middle, index, little and thumb bones within 0.2 of the hand;
                // squared distances above 0.04 are skipped.
                Transform middle = null, pointing = null, pinky = null, thumb = null;
                float middleSqr = float.MaxValue, pointingSqr = float.MaxValue,
                    pinkySqr = float.MaxValue, thumbSqr = float.MaxValue;
                foreach (var t in UnityQuery.GetComponentsInChildren<Transform>(hand, true))
                {
                    if (t == null || t.GetInstanceID() == hand.GetInstanceID()) continue;
                    var name = t.name.ToLowerInvariant();
                    if (Ignored(name) || Endpoint(name)) continue;
                    var sqr = (t.position - hand.position).sqrMagnitude;
                    if (sqr < 1e-6f || sqr > 0.04f) continue;
                    if (name.Contains("middle") && sqr < middleSqr) { middle = t; middleSqr = sqr; }
                    if (name.Contains("index") && sqr < pointingSqr) { pointing = t; pointingSqr = sqr; }
                    if ((name.Contains("little") || name.Contains("pinky")) && sqr < pinkySqr) { pinky = t; pinkySqr = sqr; }
                    if (name.Contains("thumb") && sqr < thumbSqr) { thumb = t; thumbSqr = sqr; }
                }
                var forward = middle != null ? middle : pointing;
                // A forward bone plus either index and little bases or a thumb is required;
                // otherwise the fixed frame at the end is used.
                if (forward != null && ((pointing != null && pinky != null) || thumb != null))
                {
                    var towardPoint = (forward.position - hand.position).normalized;
                    var across = pointing != null && pinky != null
                        ? pointing.position - pinky.position
                        : thumb.position - hand.position;
                    // Forward crossed with the across-palm line gives the palm's up, flipped for
                    // the left hand so both hands come out with the same sense.
                    var normal = Vector3.Cross(towardPoint, across).normalized * (left ? -1f : 1f);
                    if (normal.sqrMagnitude > 0.5f)
                        return Quaternion.Inverse(hand.rotation) * Quaternion.LookRotation(towardPoint, normal);
                }
                // Fallback in the hand bone's own frame: forward along its local up, with the
                // palm's up along local back for the left hand and local forward for the right.
                return Quaternion.LookRotation(Vector3.up, left ? Vector3.back : Vector3.forward);
            }

            public static Quaternion WristRotation(Transform parts, Quaternion palmFrame, float tilt)
            {
                // The world palm frame wanted on the grip, with forward along the tilted board
                // direction and up along -parts.up, times the inverse palm frame. The result is
                // the hand bone rotation that produces it.
                return Quaternion.LookRotation(Quaternion.AngleAxis(tilt, parts.right) * parts.forward, -parts.up)
                     * Quaternion.Inverse(palmFrame);
            }

            // The grip contact point in the wrist's own frame: part of the way
            // toward the average of each finger's nearest base bone, thumb
            // excluded, lifted slightly along the palm's up axis.
            public static Vector3 ContactOffset(Transform hand, Quaternion palmFrame)
            {
                var inverse = Quaternion.Inverse(hand.rotation);
                // Nearest non-endpoint base bone per finger (index, middle, ring, little), thumb
                // excluded, within 0.2 of the hand.
                var nearest = new Dictionary<string, (float sqr, Vector3 point)>();
                foreach (var t in UnityQuery.GetComponentsInChildren<Transform>(hand, true))
                {
                    if (t == null || t.GetInstanceID() == hand.GetInstanceID()) continue;
                    var name = t.name.ToLowerInvariant();
                    var finger = Finger(name);
                    if (finger == null || finger == "thumb" || Endpoint(name)) continue;
                    var sqr = (t.position - hand.position).sqrMagnitude;
                    if (sqr < 1e-6f || sqr > 0.04f) continue;
                    if (!nearest.TryGetValue(finger, out var best) || sqr < best.sqr)
                        nearest[finger] = (sqr, t.position);
                }
                Vector3 offset;
                if (nearest.Count > 0)
                {
                    var sum = Vector3.zero;
                    foreach (var n in nearest.Values) sum += n.point;
                    sum /= nearest.Count;
                    // 60% of the way from the wrist to the average of those bases, stored in the
                    // hand's own frame so it can be rotated by any wrist rotation.
                    offset = inverse * ((sum - hand.position) * 0.6f);
                }
                else
                {
                    // No finger bones: a fixed point ahead of the wrist.
                    offset = palmFrame * Vector3.forward * 0.045f;
                }
                // 0.008 is added along the palm frame's up, whichever branch gave the offset.
                return offset + palmFrame * Vector3.up * 0.008f;
            }

            // Bends the first three joints of every finger around the grip,
            // about an axis across the palm. A failure restores every joint.
            public static void Curl(Transform hand, Quaternion palmFrame)
            {
                // Each finger joint is saved with its original local rotation so a failure can put
                // every one back.
                var joints = new List<(Transform joint, Quaternion local)>();
                foreach (var t in UnityQuery.GetComponentsInChildren<Transform>(hand, true))
                {
                    if (t == null || t.GetInstanceID() == hand.GetInstanceID()) continue;
                    if (Finger(t.name.ToLowerInvariant()) != null && !Endpoint(t.name.ToLowerInvariant()))
                        joints.Add((t, t.localRotation));
                }
                if (joints.Count == 0) return;
                try
                {
                    var up = hand.rotation * palmFrame * Vector3.up;
                    var forward = hand.rotation * palmFrame * Vector3.forward;
                    foreach (var finger in Fingers)
                    {
                        var joint = FirstJoint(joints, hand, finger);
                        if (joint == null) continue;
                        var next = NextJoint(joint, finger);
                        // Each finger bends about the line crossing its own direction (or the
                        // palm's forward when no next joint is found) with the palm's up. The axis
                        // is computed once per finger.
                        var axis = Vector3.Cross(next != null ? (next.position - joint.position).normalized : forward, up).normalized;
                        if (axis.sqrMagnitude < 0.5f) continue;
                        var t = joint;
                        for (var i = 0; i < 3 && t != null; i++)
                        {
                            next = NextJoint(t, finger);
                            // Bends per joint: 18°, 50° and 35° for the fingers, and 15°, 25° and
                            // 20° for the thumb. Each turn is applied in world space from the base
                            // outward, so outer joints ride along with the inner ones.
                            var flex = finger == "thumb" ? (i == 0 ? 15f : i == 1 ? 25f : 20f) : (i == 0 ? 18f : i == 1 ? 50f : 35f);
                            t.rotation = Quaternion.AngleAxis(flex, axis) * t.rotation;
                            // The walk stops early at an endpoint or where no child continues the
                            // finger.
                            t = next != null && !Endpoint(next.name.ToLowerInvariant()) ? next : null;
                        }
                    }
                }
                catch
                {
                    // Every collected joint is reset, then the exception is rethrown for
                    // AfterSolve's finger handler to log.
                    foreach (var (transform, local) in joints)
                        if (transform != null) transform.localRotation = local;
                    throw;
                }
            }

            /// <summary>
            /// Finds a joint of this finger with no non-endpoint joint of the same finger between
            /// it and the hand, and returns the first such joint in list order.
            /// </summary>
            private static Transform FirstJoint(List<(Transform joint, Quaternion local)> joints, Transform hand, string finger)
            {
                foreach (var (joint, _) in joints)
                {
                    if (Finger(joint.name.ToLowerInvariant()) != finger) continue;
                    var deeper = false;
                    for (var t = joint.parent; t != null && t.GetInstanceID() != hand.GetInstanceID(); t = t.parent)
                    {
                        var name = t.name.ToLowerInvariant();
                        if (Finger(name) == finger && !Endpoint(name)) { deeper = true; break; }
                    }
                    if (!deeper) return joint;
                }
                return null;
            }

            // The child that continues the same finger, or its endpoint.
            private static Transform NextJoint(Transform joint, string finger)
            {
                // Returns the first child in child order whose name matches the finger or marks an
                // endpoint.
                for (var i = 0; i < joint.childCount; i++)
                {
                    var child = joint.GetChild(i);
                    var name = child.name.ToLowerInvariant();
                    if (Finger(name) == finger || Endpoint(name)) return child;
                }
                return null;
            }

            private static string Finger(string name)
            {
                // Checked in this order, so a name holding two finger words takes the earlier one,
                // such as "index" before "middle".
                if (Ignored(name)) return null;
                if (name.Contains("index")) return "index";
                if (name.Contains("middle")) return "middle";
                if (name.Contains("ring")) return "ring";
                if (name.Contains("little") || name.Contains("pinky")) return "little";
                if (name.Contains("thumb")) return "thumb";
                return null;
            }

            private static bool Ignored(string name)
            {
                // Names containing "target" or "alignment" are never counted as finger bones.
                return name.Contains("target") || name.Contains("alignment");
            }

            private static bool Endpoint(string name)
            {
                // A substring test on the lowercased name, so any name containing "end" or "tip"
                // counts as an endpoint.
                return name.Contains("end") || name.Contains("tip");
            }
        }
    }
}
