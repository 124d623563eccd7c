// Stand-in for Final IK (RootMotion.FinalIK): VRIK and rotation limits hold the targets and weights set on them,
// no solving; VRIK finds its bone references from the humanoid Animator like the real one does.
using System;
using UnityEngine;

namespace RootMotion.FinalIK
{
    public class IKSolverVR
    {
        [Serializable] public class Spine { public Transform headTarget, pelvisTarget; public float positionWeight = 1f, pelvisPositionWeight, pelvisRotationWeight; }
        [Serializable] public class Arm { public Transform target; public float positionWeight = 1f, rotationWeight = 1f; }
        [Serializable] public class Leg { public Transform target; public float positionWeight, rotationWeight; }
        [Serializable] public class Locomotion { public float weight = 1f, stepThreshold = 0.4f; }

        public Spine spine = new Spine();
        public Arm leftArm = new Arm(), rightArm = new Arm();
        public Leg leftLeg = new Leg(), rightLeg = new Leg();
        public Locomotion locomotion = new Locomotion();
        public bool plantFeet = true;
        public int LOD;
    }

    public class VRIK : MonoBehaviour
    {
        [Serializable] public class References { public Transform root, pelvis, spine, head, leftFoot, rightFoot; }

        public References references = new References();
        public IKSolverVR solver = new IKSolverVR();

        void Awake()
        {
            var anim = GetComponent<Animator>();
            if (anim == null || references.spine != null) return;
            references.root = transform;
            references.pelvis = anim.GetBoneTransform(HumanBodyBones.Hips);
            references.spine = anim.GetBoneTransform(HumanBodyBones.Spine);
            references.head = anim.GetBoneTransform(HumanBodyBones.Head);
            references.leftFoot = anim.GetBoneTransform(HumanBodyBones.LeftFoot);
            references.rightFoot = anim.GetBoneTransform(HumanBodyBones.RightFoot);
        }
    }

    public class RotationLimitHinge : MonoBehaviour
    {
        public Vector3 axis = Vector3.forward;
    }
}
