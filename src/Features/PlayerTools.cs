/*
 * Drives local-player abilities through game members looked up by name: the constructor and Bind
 * resolve accessors and install a Harmony jump prefix. FixedUpdate then applies god mode, speed,
 * noclip, freeze, flight and jump boosts on each physics tick, while Teleport and Heal run on
 * demand. Accessors that fail to resolve stay null, and the Can* properties gate each feature on
 * them. Each change records the object it touched and the value it replaced, so it can be undone
 * when its setting turns off, when the rig or avatar changes, or when Restore is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BoneLib;
using HarmonyLib;
using MelonLoader;
using Il2CppInterop.Runtime;
using UnityEngine;
using RalvoRo.Core;

namespace RalvoRo.Features;

// God mode writes the health mode, flight uses Rigidbody.AddForce, jumping
// hooks RemapRig.Jump, teleport uses Rig.Teleport and speed scales the live
// avatar's speed. Every change is restored when its feature turns off.
internal sealed class PlayerTools
{
    private readonly HubSettings settings;
    private readonly Func<bool> gameplayAllowed;
    /// <summary>
    /// These accessors read static Player members, so they are invoked with a null target; they are
    /// resolved in the constructor, before Bind runs.
    /// </summary>
    private readonly Func<object, Component> getRig;
    private readonly Func<object, Component> getPhysics;
    private readonly Func<object, Component> getRemap;
    private readonly Func<object, object> getLeft;
    private readonly Func<object, object> getRight;
    private readonly Func<object, object> getLeftHand;
    private readonly Func<object, object> getRightHand;
    /// <summary>
    /// Holds only the colliders that noclip itself switched off, so RestoreColliders re-enables
    /// exactly this set and leaves colliders that were already disabled alone.
    /// </summary>
    private readonly List<Collider> disabledColliders = new();
    /// <summary>
    /// Holds only the bodies that freeze made kinematic; while this list is non-empty, FixedUpdate
    /// skips flight and jump.
    /// </summary>
    private readonly List<Rigidbody> frozenBodies = new();
    private Func<object, object> getHealth;
    private Func<object, object> getAvatar;
    private Func<object, object> getAttached;
    private Func<object, object> getGrounder;
    private Func<object, object> getTorso;
    private Func<object, Rigidbody> getPelvis;
    private Func<object, bool> buttonA;
    private Func<object, bool> buttonB;
    private Func<object, bool> buttonADown;
    private Func<object, bool> grounded;
    private Func<object, bool> alive;
    private Func<object, Vector2> stick;
    private Func<object, object> readHealthMode;
    private Action<object, object> writeHealthMode;
    /// <summary>
    /// The boxed enum value parsed from the game's own health-mode type, so Equals comparisons
    /// against values read back from the game can match.
    /// </summary>
    private object invincible;
    private Func<object, float> maxHealth;
    private Func<object, float> readSpeed;
    private Action<object, float> writeHealth;
    private Action<object, float> writeSpeed;
    private MethodInfo teleport;
    private MethodInfo createTransform;
    private MethodInfo resetPose;
    private MethodInfo resetHands;
    private Func<object, object> remapRigs;
    private Func<object, object> marrowEntity;
    private Func<object, Transform> pressure;
    private Component physicsRig;
    private Component rig;
    /// <summary>
    /// The health object whose mode was replaced, plus its mode before the change; both are cleared
    /// by RestoreHealth.
    /// </summary>
    private object protectedHealth;
    private object previousMode;
    private object modifiedAvatar;
    private object collisionAvatar;
    private object bothHands;
    /// <summary>
    /// previousSpeed is the avatar's speed when first seen and is the baseline for scaling;
    /// appliedSpeed is the last value written, used to detect outside changes.
    /// </summary>
    private float previousSpeed;
    private float appliedSpeed;
    /// <summary>
    /// Set by the OnJump prefix and consumed by the next FixedUpdate, which clears it on every
    /// tick.
    /// </summary>
    private bool jumped;
    private bool noclipApplied;
    private bool freezeApplied;
    /// <summary>
    /// The static OnJump prefix has no instance, so Bind stores the current tools object here.
    /// </summary>
    private static PlayerTools active;

    internal bool CanJump { get; private set; }
    internal bool CanInput => buttonA != null && buttonB != null && buttonADown != null;
    internal bool CanFly => stick != null && getPelvis != null;
    internal bool CanTeleport => teleport != null && createTransform != null && remapRigs != null && pressure != null;
    internal bool CanGod => invincible != null && writeHealthMode != null && readHealthMode != null;
    internal bool CanHeal => getHealth != null && maxHealth != null && writeHealth != null;
    internal bool CanSpeed => readSpeed != null && writeSpeed != null && getAvatar != null;
    internal Transform Head => Player.Head;
    internal Transform Aim
    {
        get
        {
            // Prefers the right controller's transform and falls back to the right hand's
            // transform; returns null when neither is available.
            Component controller = getRight?.Invoke(null) as Component;
            if (controller != null) return controller.transform;
            Component hand = getRightHand?.Invoke(null) as Component;
            return hand != null ? hand.transform : null;
        }
    }
    internal GameObject HeldLeft => Held(getLeftHand?.Invoke(null));
    internal GameObject HeldRight => Held(getRightHand?.Invoke(null));

    /// <summary>
    /// Resolves only the Player-level getters. Type-specific members wait for Bind.
    /// </summary>
    public PlayerTools(HubSettings initialSettings, Func<bool> canModifyGameplay)
    {
        settings = initialSettings;
        gameplayAllowed = canModifyGameplay;
        getRig = GameApi.Read<Component>(typeof(Player), "RigManager");
        getPhysics = GameApi.Read<Component>(typeof(Player), "PhysicsRig");
        getRemap = GameApi.Read<Component>(typeof(Player), "RemapRig");
        getLeft = GameApi.Read<object>(typeof(Player), "LeftController");
        getRight = GameApi.Read<object>(typeof(Player), "RightController");
        getLeftHand = GameApi.Read<object>(typeof(Player), "LeftHand");
        getRightHand = GameApi.Read<object>(typeof(Player), "RightHand");
    }

    internal void Bind(Harmony harmony)
    {
        // Must run before the jump hook can work, since OnJump reads this field.
        active = this;
        Type rigManagerType = GameApi.Marrow("RigManager");
        Type physicsRigType = GameApi.Marrow("PhysicsRig");
        Type controllerType = GameApi.MemberType(typeof(Player), "LeftController");
        Type handType = GameApi.MemberType(typeof(Player), "LeftHand");
        Type healthType = GameApi.MemberType(rigManagerType, "health");
        Type avatarType = GameApi.MemberType(rigManagerType, "avatar");
        Type rigType = GameApi.Marrow("Rig");
        Type simpleTransformType = GameApi.Marrow("Utilities.SimpleTransform");
        Type torsoType = GameApi.MemberType(physicsRigType, "torso");
        Type grounderType = GameApi.MemberType(physicsRigType, "physG");
        getHealth = GameApi.Read<object>(rigManagerType, "health");
        getAvatar = GameApi.Read<object>(rigManagerType, "avatar");
        getAttached = GameApi.Read<object>(handType, "m_CurrentAttachedGO");
        getGrounder = GameApi.Read<object>(physicsRigType, "physG");
        grounded = GameApi.Read<bool>(grounderType, "isGrounded");
        getTorso = GameApi.Read<object>(physicsRigType, "torso");
        getPelvis = GameApi.Read<Rigidbody>(torsoType, "rbPelvis");
        buttonA = GameApi.Call<bool>(GameApi.Method(controllerType, "GetAButton"));
        buttonB = GameApi.Call<bool>(GameApi.Method(controllerType, "GetBButton"));
        buttonADown = GameApi.Call<bool>(GameApi.Method(controllerType, "GetAButtonDown"));
        stick = GameApi.Call<Vector2>(GameApi.Method(controllerType, "GetThumbStickAxis"));
        alive = GameApi.Read<bool>(healthType, "alive");
        readHealthMode = GameApi.Read<object>(healthType, "healthMode");
        writeHealthMode = GameApi.WriteBoxed(healthType, "healthMode");
        // Preserve game-specific enum spelling and identity (including nested enum).
        Type mode = GameApi.MemberType(healthType, "healthMode");
        // Parsing from the reflected enum type, rather than using a constant, gives a value of the
        // game's own type; if the member is not an enum or lacks that name, invincible stays null
        // and CanGod is false.
        if (mode?.IsEnum is true && Enum.IsDefined(mode, "Invincible"))
            invincible = Enum.Parse(mode, "Invincible");
        maxHealth = GameApi.Read<float>(healthType, "max_Health");
        writeHealth = GameApi.Write<float>(healthType, "curr_Health");
        readSpeed = GameApi.Read<float>(avatarType, "_speed");
        writeSpeed = GameApi.Write<float>(avatarType, "_speed");
        remapRigs = GameApi.Read<object>(rigManagerType, "remapRigs");
        pressure = GameApi.Read<Transform>(rigType, "centerOfPressure");
        marrowEntity = GameApi.Read<object>(physicsRigType, "marrowEntity");
        // Looked up with a single bool parameter on the entity type; Teleport passes true.
        resetPose = GameApi.Method(GameApi.MemberType(physicsRigType, "marrowEntity"), "ResetPose", typeof(bool));
        Type handedness = GameApi.Marrow("Interaction.Handedness");
        if (handedness?.IsEnum is true && Enum.IsDefined(handedness, "BOTH"))
        {
            // Both the method and the BOTH value are set only when the enum exists, so Teleport
            // checks bothHands before calling.
            resetHands = GameApi.Method(physicsRigType, "ResetHands", handedness);
            bothHands = Enum.Parse(handedness, "BOTH");
        }
        if (simpleTransformType != null)
        {
            teleport = GameApi.Method(rigType, "Teleport", simpleTransformType, typeof(bool));
            createTransform = GameApi.Method(simpleTransformType, "Create", typeof(Vector3), typeof(Quaternion));
        }
        MethodInfo jump = GameApi.Unique(GameApi.Marrow("RemapRig"), "Jump");
        // The hook is only worth installing when grounding and the pelvis can be read, since the
        // boost needs both. CanJump becomes true only after Patch succeeds, and a failed patch is
        // logged as a warning.
        if (jump != null && grounded != null && getPelvis != null)
        {
            try
            {
                harmony.Patch(jump, prefix: new HarmonyMethod(typeof(PlayerTools), nameof(OnJump)));
                CanJump = true;
            }
            catch (Exception ex) { MelonLogger.Warning("Dalvonex: jump hook unavailable: " + ex.Message); }
        }
    }

    private GameObject Held(object hand)
    {
        // Returns the GameObject attached to a living hand, or null.
        if (!GameApi.Alive(hand)) return null;
        return getAttached?.Invoke(hand) as GameObject;
    }

    /// <summary>
    /// Chord is true while A and B are both held on the left controller; Select fires only on the
    /// frame A goes down on the right controller.
    /// </summary>
    internal bool Chord => ReadButton(getLeft, buttonA) && ReadButton(getLeft, buttonB);
    internal bool Select => ReadButton(getRight, buttonADown);
    private static bool ReadButton(Func<object, object> getter, Func<object, bool> read)
    { object c = getter?.Invoke(null); return GameApi.Alive(c) && read != null && read(c); }
    private Vector2 ReadStick(Func<object, object> getter)
    { object c = getter?.Invoke(null); return GameApi.Alive(c) ? stick?.Invoke(c) ?? Vector2.zero : Vector2.zero; }
    private Rigidbody Pelvis()
    { object t = physicsRig != null ? getTorso?.Invoke(physicsRig) : null; return GameApi.Alive(t) ? getPelvis?.Invoke(t) : null; }

    internal void FixedUpdate(bool menuOpen)
    {
        Component next = getRig?.Invoke(null), nextPhysics = getPhysics?.Invoke(null);
        // A new rig or physics rig first undoes every change on the old one, so no state from a
        // previous rig carries over.
        if (next != rig || nextPhysics != physicsRig) { Restore(); rig = next; physicsRig = nextPhysics; }
        if (rig == null || physicsRig == null) return;
        UpdateHealth();
        UpdateSpeed();
        UpdatePhysicsModes();
        // Reads and clears the jump flag every tick, even when flight or freeze skip the boost, so
        // a stale jump never fires later.
        bool activeJump = jumped; jumped = false;
        if (frozenBodies.Count > 0) return;
        if (settings.Flight.On || settings.Noclip.On)
        {
            Transform head = Head; Rigidbody r = Pelvis();
            // A kinematic pelvis (for example, one frozen by other code) is left alone.
            if (head == null || r == null || r.isKinematic) return;
            Vector2 left = menuOpen ? Vector2.zero : ReadStick(getLeft);
            float vertical = menuOpen ? 0f : ReadStick(getRight).y;
            // Dead zones: right-stick vertical below 0.18 and left-stick magnitude below about
            // 0.187 (squared 0.035) count as zero. Both sticks read zero while the menu is open,
            // so the player hovers in place.
            if (Mathf.Abs(vertical) < 0.18f) vertical = 0f;
            if (left.sqrMagnitude < 0.035f) left = Vector2.zero;
            Vector3 forward = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            // Pushing the stick forward while also holding up gives a magnitude of √2, which is
            // clamped to 1, so diagonal travel never exceeds FlySpeed.
            Vector3 movement = Vector3.ClampMagnitude(forward * left.y + side * left.x + Vector3.up * vertical, 1f) * settings.FlySpeed.Value;
            // Adding the difference as a velocity change sets the pelvis velocity straight to the
            // target, cancelling gravity and drift.
            r.AddForce(movement - r.velocity, ForceMode.VelocityChange);
        }
        else if (activeJump && settings.Jump.Value > 1f)
        {
            // The extra upward velocity is (Jump - 1) × 2.5; Jump 2 adds 2.5, and Jump 1 or less
            // adds nothing.
            Rigidbody r = Pelvis(); if (r != null && !r.isKinematic) r.AddForce(Vector3.up * (settings.Jump.Value - 1f) * 2.5f, ForceMode.VelocityChange);
        }
    }

    /// <summary>
    /// Harmony prefix returning void, so the game's own Jump still runs. It only flags the local
    /// player's RemapRig when the player is grounded and gameplay changes are allowed.
    /// </summary>
    private static void OnJump(object __instance)
    {
        PlayerTools self = active;
        if (self == null || self.settings.Jump.Value <= 1f || !self.gameplayAllowed() ||
            (__instance as Component) != self.getRemap?.Invoke(null) || self.physicsRig == null) return;
        object g = self.getGrounder?.Invoke(self.physicsRig);
        self.jumped = GameApi.Alive(g) && self.grounded?.Invoke(g) == true;
    }

    private void UpdateHealth()
    {
        if (!settings.God.On || !CanGod) { RestoreHealth(); return; }
        object h = getHealth?.Invoke(rig);
        if (!GameApi.Alive(h)) { RestoreHealth(); return; }
        // Captures the original mode once per health object, so reapplying invincibility each tick
        // does not overwrite the saved value.
        if (!SameObject(h, protectedHealth))
        {
            RestoreHealth(); protectedHealth = h; previousMode = readHealthMode(h);
        }
        // Writes only when the mode differs, re-asserting invincibility if something else changed
        // it.
        if (!Equals(readHealthMode(h), invincible)) writeHealthMode(h, invincible);
    }

    internal string Heal()
    {
        object h = rig != null ? getHealth?.Invoke(rig) : null;
        // Refuses only when alive explicitly reports false; if alive could not be resolved,
        // healing proceeds.
        if (!CanHeal || !GameApi.Alive(h) || alive?.Invoke(h) == false) return "No living local player to heal.";
        writeHealth(h, maxHealth(h)); return "Health restored.";
    }

    private void UpdateSpeed()
    {
        // A multiplier of exactly 1 means the feature is off and the original speed is restored.
        if (!CanSpeed || settings.Speed.Value == 1f) { RestoreSpeed(); return; }
        object a = getAvatar(rig);
        if (!GameApi.Alive(a)) { RestoreSpeed(); return; }
        if (!SameObject(a, modifiedAvatar))
        {
            RestoreSpeed(); previousSpeed = readSpeed(a); appliedSpeed = previousSpeed; modifiedAvatar = a;
        }
        // Scales from the saved baseline, not the current value, so repeated ticks do not
        // compound: baseline 3 with Speed 1.5 gives 4.5 on every tick.
        float target = previousSpeed * settings.Speed.Value;
        if (!Mathf.Approximately(target, appliedSpeed)) { writeSpeed(a, target); appliedSpeed = target; }
    }

    private void UpdatePhysicsModes()
    {
        if (settings.Noclip.On || settings.Freeze.On)
        {
            object avatar = getAvatar?.Invoke(rig);
            // Restoring for a new avatar also resets noclipApplied and freezeApplied to false, so
            // the blocks below reapply both modes to the new avatar on this same tick.
            if (!SameObject(collisionAvatar, avatar)) { RestoreColliders(); RestoreBodies(); collisionAvatar = avatar; }
        }
        else collisionAvatar = null;

        if (settings.Noclip.On != noclipApplied)
        {
            RestoreColliders(); noclipApplied = settings.Noclip.On;
            // Only enabled, non-trigger colliders are disabled and recorded.
            if (noclipApplied) foreach (Collider c in physicsRig.GetComponentsInChildren<Collider>(true))
                if (c != null && c.enabled && !c.isTrigger) { disabledColliders.Add(c); c.enabled = false; }
        }

        if (settings.Freeze.On != freezeApplied)
        {
            RestoreBodies(); freezeApplied = settings.Freeze.On;
            // Velocities are zeroed before making each body kinematic; bodies that were already
            // kinematic are skipped, so restore never unfreezes them.
            if (freezeApplied) foreach (Rigidbody r in physicsRig.GetComponentsInChildren<Rigidbody>(true))
                if (r != null && !r.isKinematic) { frozenBodies.Add(r); r.velocity = Vector3.zero; r.angularVelocity = Vector3.zero; r.isKinematic = true; }
        }
    }

    internal string Teleport()
    {
        Transform head = Head;
        if (!CanTeleport || rig == null || physicsRig == null || head == null || freezeApplied) return "Teleport unavailable for this rig.";
        float bounded = settings.Teleport.Value;
        // Stops 0.55 short of the nearest wall in view. A wall at 5 with range 10 gives 4.45; a
        // wall at 1.1 gives 0.55, which is below 0.65 and blocked.
        if (TryRay(head.position, head.forward, bounded, out RaycastHit wall)) bounded = wall.distance - 0.55f;
        if (bounded < 0.65f) return "Teleport blocked by nearby geometry.";

        // Find a walkable floor below the target point, then require a capsule
        // of the player's height to fit there.
        Vector3 approach = head.position + head.forward * bounded;
        // Casts from 0.35 above the target point down to 3.65 below it; a floor whose normal.y is
        // under 0.65, steeper than about 49°, is rejected.
        if (!TryRay(approach + Vector3.up * 0.35f, Vector3.down, 4f, out RaycastHit floor) || floor.normal.y < 0.65f)
            return "No walkable landing in range.";
        Transform reference = pressure(physicsRig);
        if (reference == null) return "The local rig has no pressure center yet.";
        const float FloorClearance = 0.05f;
        const float CapsuleRadius = 0.24f;
        const float CapsuleTop = 0.08f;
        Vector3 feet = floor.point + Vector3.up * FloorClearance;
        // Keep the measured head height above the pressure center so the
        // capsule matches the current stance.
        float height = Mathf.Clamp(head.position.y - reference.position.y, 0.95f, 2.0f);
        // With radius 0.24 the capsule spans from 0.06 above the feet to 0.08 above the measured
        // height; hits on the player's own rig are ignored.
        foreach (Collider obstacle in Physics.OverlapCapsule(
            feet + Vector3.up * (CapsuleRadius + 0.06f),
            feet + Vector3.up * (height - CapsuleRadius + CapsuleTop),
            CapsuleRadius, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            if (obstacle != null && !PartOfRig(obstacle.transform)) return "Teleport blocked: not enough clearance.";
        }

        // Collected before any movement, excluding the physics rig, which is moved on its own
        // first.
        Component[] childRigs = GameApi.Items(remapRigs(rig)).OfType<Component>()
            .Where(component => component != null && component != physicsRig).ToArray();
        // Reset the pose and hands through Marrow, moving the physics rig
        // before the other rigs.
        if (resetPose != null)
        {
            object entity = marrowEntity?.Invoke(physicsRig);
            // After the pose reset, the pressure center's local pose is zeroed so the offsets
            // computed in MoveRig start from a known point.
            if (entity != null && GameApi.Alive(entity)) { resetPose.Invoke(entity, new object[] { true }); reference.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity); }
        }
        MoveRig(physicsRig, feet);
        if (bothHands != null) resetHands?.Invoke(physicsRig, new[] { bothHands });
        foreach (Component child in childRigs) MoveRig(child, feet);
        return "Teleported.";
    }

    private void MoveRig(Component component, Vector3 location)
    {
        Transform pressureCenter = pressure(component);
        if (pressureCenter == null) return;
        // The offset is the vector from this rig's pressure center to the landing point, with no
        // rotation, wrapped as the game's transform type.
        object offset = createTransform.Invoke(null, new object[] { location - pressureCenter.position, Quaternion.identity });
        teleport.Invoke(component, new[] { offset, true });
    }

    internal bool TryRay(Vector3 origin, Vector3 direction, float distance, out RaycastHit closest)
    {
        closest = default; float best = distance; bool found = false;
        // RaycastAll returns hits in no guaranteed order, so the loop keeps the nearest hit itself
        // and skips the player's own colliders.
        foreach (RaycastHit hit in Physics.RaycastAll(origin, direction, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            if (hit.distance >= best || hit.collider == null || PartOfRig(hit.collider.transform)) continue;
            closest = hit; best = hit.distance; found = true;
        }
        return found;
    }

    private bool PartOfRig(Transform target) => rig != null && target.IsChildOf(rig.transform);

    internal static bool SameObject(object left, object right)
    {
        // Two Unity objects are compared with Unity's equality; anything else falls back to
        // reference equality.
        if (left is UnityEngine.Object l && right is UnityEngine.Object r) return l == r;
        return left == right;
    }

    private void RestoreHealth()
    {
        // Only return a mode this feature successfully replaced with the game's
        // own enum value. It must not clobber a different external change.
        if (GameApi.Alive(protectedHealth) && previousMode != null && Equals(readHealthMode?.Invoke(protectedHealth), invincible))
            writeHealthMode?.Invoke(protectedHealth, previousMode);
        protectedHealth = null; previousMode = null;
    }

    private void RestoreSpeed()
    {
        // Writes the old speed back only while the live value still matches what was applied,
        // leaving changes made by others in place.
        if (GameApi.Alive(modifiedAvatar) && readSpeed != null && Mathf.Approximately(readSpeed(modifiedAvatar), appliedSpeed))
            writeSpeed?.Invoke(modifiedAvatar, previousSpeed);
        modifiedAvatar = null;
    }

    private void RestoreColliders()
    {
        foreach (Collider c in disabledColliders) if (c != null) c.enabled = true;
        // Also clears noclipApplied, so turning noclip on again re-collects colliders.
        disabledColliders.Clear(); noclipApplied = false;
    }

    private void RestoreBodies()
    {
        foreach (Rigidbody r in frozenBodies) if (r != null) r.isKinematic = false;
        frozenBodies.Clear(); freezeApplied = false;
    }

    internal void Restore()
    {
        // Puts every feature back and drops the remembered avatar and pending jump; FixedUpdate
        // calls this when the rig changes.
        RestoreHealth(); RestoreSpeed(); RestoreColliders(); RestoreBodies();
        collisionAvatar = null; jumped = false;
    }
}
