// Stand-in for the game's Marrow SDK player rig: the rig manager, its rigs, health, avatar,
// controllers and hands. It keeps the state the game sets and acts on it as the game does.
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public sealed class RigManager : MonoBehaviour
    {
        public Health health;
        public Avatar avatar;
        public PhysicsRig physicsRig;
        public RemapRig remapHeptaRig;
        public BaseController leftController, rightController;
        /// <summary>Every rig of the player, the physics rig first.</summary>
        public Rig[] remapRigs = [];
    }

    public class Rig : MonoBehaviour
    {
        public Transform centerOfPressure;

        /// <summary>Moves the rig by the offset; with zeroVelocity its bodies stop.</summary>
        public void Teleport(SimpleTransform offset, bool zeroVelocity)
        {
            transform.SetPositionAndRotation(transform.position + offset.position, offset.rotation * transform.rotation);
            if (!zeroVelocity) return;
            foreach (var body in GetComponentsInChildren<Rigidbody>(true)) body.velocity = body.angularVelocity = Vector3.zero;
        }
    }

    public sealed class PhysicsRig : Rig
    {
        public PhysTorso torso;
        public PhysGrounder physG;
        public MarrowEntity marrowEntity;
        public Hand leftHand, rightHand;
        public Transform head;

        public void ResetHands(Handedness handedness)
        {
            if (handedness is Handedness.LEFT or Handedness.BOTH) marrowEntity.ResetPose(leftHand.transform);
            if (handedness is Handedness.RIGHT or Handedness.BOTH) marrowEntity.ResetPose(rightHand.transform);
        }
    }

    public sealed class RemapRig : Rig
    {
        public const float JumpSpeed = 4f;
        public PhysicsRig physicsRig;

        /// <summary>The game's jump: an upward velocity change on the pelvis, only from the ground.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump()
        {
            if (!physicsRig.physG.isGrounded) return;
            physicsRig.torso.rbPelvis.AddForce(Vector3.up * JumpSpeed, ForceMode.VelocityChange);
            physicsRig.physG.isGrounded = false;
        }
    }

    public sealed class PhysTorso
    {
        public Rigidbody rbPelvis;
    }

    public sealed class PhysGrounder : MonoBehaviour
    {
        public bool isGrounded = true;
    }

    /// <summary>The physics rig's bodies with the pose they were built in.</summary>
    public sealed class MarrowEntity(Transform root)
    {
        readonly (Transform Body, Vector3 Position, Quaternion Rotation)[] pose = root.GetComponentsInChildren<Rigidbody>(true)
            .Select(body => (body.transform, body.transform.localPosition, body.transform.localRotation)).ToArray();

        /// <summary>Puts every body back in its built pose; with stop, the bodies also stop.</summary>
        public void ResetPose(bool stop)
        {
            foreach (var (body, _, _) in pose) ResetPose(body);
            if (!stop) return;
            foreach (var body in root.GetComponentsInChildren<Rigidbody>(true)) body.velocity = body.angularVelocity = Vector3.zero;
        }

        internal void ResetPose(Transform body)
        {
            foreach (var (part, position, rotation) in pose)
                if (ReferenceEquals(part, body)) part.SetLocalPositionAndRotation(position, rotation);
        }
    }

    public sealed class Health : MonoBehaviour
    {
        public enum HealthMode { Normal, Invincible, Mortal }
        public HealthMode healthMode { get; set; }
        public bool alive = true;
        public float max_Health = 100f, curr_Health = 100f;
    }

    public sealed class Avatar : MonoBehaviour
    {
        public float _speed = 3f;
    }

    /// <summary>A controller reports the buttons and the stick that the game sets.</summary>
    public sealed class BaseController : MonoBehaviour
    {
        bool a, b, aDown;
        public Vector2 thumbstick;

        /// <summary>The game sets the held buttons once a frame; a press is "down" for that frame.</summary>
        public void SetButtons(bool aHeld, bool bHeld)
        {
            aDown = aHeld && !a;
            a = aHeld;
            b = bHeld;
        }

        public bool GetAButton() => a;
        public bool GetBButton() => b;
        public bool GetAButtonDown() => aDown;
        public Vector2 GetThumbStickAxis() => thumbstick;
    }

    public sealed class Hand : MonoBehaviour
    {
        public GameObject m_CurrentAttachedGO;
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public enum Handedness { UNDEFINED, LEFT, RIGHT, BOTH }
}

namespace Il2CppSLZ.Marrow.Utilities
{
    public sealed class SimpleTransform
    {
        public Vector3 position;
        public Quaternion rotation;
        public static SimpleTransform Create(Vector3 position, Quaternion rotation) => new() { position = position, rotation = rotation };
    }
}
