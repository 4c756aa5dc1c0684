// Stand-in for the Final IK solvers that the game's avatars carry (Il2CppRootMotion.FinalIK).
// BipedIK's solve applies the pelvis constraint, then solves each limb toward its IK
// position and rotation by their weights, bending it in the plane its bend modifier gives.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2CppRootMotion.FinalIK
{
    public class BipedIK : MonoBehaviour
    {
        public BipedIKSolvers solvers = new BipedIKSolvers();
        public BipedReferences references = new BipedReferences();

        // Kept out of line so that Harmony's patches reach every call.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateSolver()
        {
            solvers.pelvis.Update();
            foreach (var limb in new[] { solvers.leftFoot, solvers.rightFoot, solvers.leftHand, solvers.rightHand })
                limb.Update();
        }
    }

    public class BipedIKSolvers
    {
        public IKSolverLimb leftFoot = new IKSolverLimb();
        public IKSolverLimb rightFoot = new IKSolverLimb();
        public IKSolverLimb leftHand = new IKSolverLimb();
        public IKSolverLimb rightHand = new IKSolverLimb();
        public IKSolverFABRIK spine = new IKSolverFABRIK();
        public Constraints pelvis = new Constraints();
    }

    public class BipedReferences
    {
        public Transform pelvis;
        public Il2CppReferenceArray<Transform> spine;
    }

    // The spine chain; only its weight is read and written here.
    public class IKSolverFABRIK
    {
        public float IKPositionWeight = 1f;
    }

    // Moves and turns a bone toward its target by the weights.
    public class Constraints
    {
        public Transform transform;
        public Transform target;
        public float positionWeight;
        public float rotationWeight;
        public Vector3 rotationOffset;

        public void Update()
        {
            if (transform == null || target == null) return;
            transform.position = Vector3.Lerp(transform.position, target.position, positionWeight);
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(rotationOffset) * target.rotation, rotationWeight);
        }
    }

    // A three-bone limb (hip, knee and ankle, or shoulder, elbow and hand) solved by the law of cosines.
    public class IKSolverLimb
    {
        public enum BendModifier
        {
            Animation,
            Goal,
        }

        public class Bone
        {
            public Transform transform;
        }

        public Bone bone1 = new Bone();
        public Bone bone2 = new Bone();
        public Bone bone3 = new Bone();
        public Transform target;
        public Vector3 IKPosition;
        public Quaternion IKRotation = Quaternion.identity;
        public float IKPositionWeight;
        public float IKRotationWeight;
        public float maintainRotationWeight;
        public Transform bendGoal;
        public BendModifier bendModifier;
        public float bendModifierWeight = 1f;
        public Vector3 bendNormal = Vector3.right;

        public void Update()
        {
            var root = bone1.transform;
            var mid = bone2.transform;
            var end = bone3.transform;
            if (root == null || mid == null || end == null) return;
            if (target != null)
            {
                IKPosition = target.position;
                IKRotation = target.rotation;
            }
            var kept = end.rotation;
            var goal = Vector3.Lerp(end.position, IKPosition, IKPositionWeight);

            // The limb bends in the plane of its current bend, or toward the bend goal by its weight.
            var normal = Vector3.Cross(mid.position - root.position, end.position - mid.position);
            if (normal.sqrMagnitude > 1e-8f) bendNormal = normal.normalized;
            if (bendModifier == BendModifier.Goal && bendGoal != null)
            {
                var toGoal = Vector3.Cross(bendGoal.position - root.position, goal - root.position).normalized;
                if (toGoal.sqrMagnitude > 0.5f) bendNormal = Vector3.Lerp(bendNormal, toGoal, bendModifierWeight).normalized;
            }

            if (IKPositionWeight > 0f) Bend(root, mid, end, goal);
            end.rotation = Quaternion.Slerp(end.rotation, IKRotation, IKRotationWeight);
            end.rotation = Quaternion.Slerp(end.rotation, kept, maintainRotationWeight);
        }

        // Turns the upper bone by the angle the triangle of both lengths and the goal's distance
        // gives it, out of line toward the bend, then points the lower bone at the goal.
        private void Bend(Transform root, Transform mid, Transform end, Vector3 goal)
        {
            var upper = Vector3.Distance(root.position, mid.position);
            var lower = Vector3.Distance(mid.position, end.position);
            var toGoal = goal - root.position;
            var reach = Mathf.Clamp(toGoal.magnitude, Math.Abs(upper - lower) + 1e-4f, upper + lower - 1e-4f);
            if (upper < 1e-4f || lower < 1e-4f || toGoal.sqrMagnitude < 1e-8f) return;
            var cos = Mathf.Clamp((upper * upper + reach * reach - lower * lower) / (2f * upper * reach), -1f, 1f);
            var elbow = root.position + Quaternion.AngleAxis(-MathF.Acos(cos) * 180f / MathF.PI, bendNormal) * toGoal.normalized * upper;
            root.rotation = Quaternion.FromToRotation(mid.position - root.position, elbow - root.position) * root.rotation;
            mid.rotation = Quaternion.FromToRotation(end.position - mid.position, goal - mid.position) * mid.rotation;
        }
    }
}
