/*
 * Checks the Player and Movement rows and the player reset against the local rig: health mode,
 * pelvis velocity, avatar speed, kinematic bodies, collider states and foot position. Most steps
 * follow Use with Frame so that the change reaches the rig. Undoing an override must hand back
 * only what it changed, so tests first put the rig into an unusual state or change it behind the
 * mod's back.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using static Game.Game;

namespace RalvoRo.Tests;

public sealed class PlayerTests : GameTest
{
    static Health Health => LocalRig.health;
    static Rigidbody Pelvis => LocalRig.physicsRig.torso.rbPelvis;
    static Vector3 Feet => LocalRig.physicsRig.centerOfPressure.position;

    [Fact]
    public void GodModeMakesThePlayerInvincibleAndHandsBackTheModeItReplaced()
    {
        // Starting from Mortal rather than the default shows that turning god mode off restores
        // the earlier mode.
        Health.healthMode = Health.HealthMode.Mortal;
        Use("Player/God mode");
        Frame();
        Assert.Equal(Health.HealthMode.Invincible, Health.healthMode);
        Use("Player/God mode");
        Frame();
        Assert.Equal(Health.HealthMode.Mortal, Health.healthMode);
    }

    [Fact]
    public void RestoreHealthHealsOnlyALivingPlayer()
    {
        Health.curr_Health = 40;
        Use("Player/Restore health");
        Assert.Equal("Health restored.", Dialog);
        Assert.Equal(100, Health.curr_Health);
        Health.alive = false;
        Use("Player/Restore health");
        Assert.Equal("No living local player to heal.", Dialog);
    }

    [Fact]
    public void JumpMultiplierBoostsAGroundedJumpOnly()
    {
        Use("Player/Jump multiplier", "2");
        Jump();
        Frame();
        Assert.Equal(6.5f, Pelvis.velocity.y, 3);
        // A second jump straight afterwards, while airborne, leaves the velocity at 6.5 instead of
        // boosting again; the one-second wait comes before the next grounded jump.
        Jump();
        Frame();
        Assert.Equal(6.5f, Pelvis.velocity.y, 3);
        Wait(1);
        Use("Player/Jump multiplier", "1");
        Jump();
        Frame();
        Assert.Equal(RemapRig.JumpSpeed, Pelvis.velocity.y, 3);
    }

    [Fact]
    public void SpeedMultiplierScalesTheAvatarAndRestoresIt()
    {
        Use("Player/Speed multiplier", "1.5");
        Frame();
        // The restore shows a base speed of 3, so 3 × 1.5 = 4.5.
        Assert.Equal(4.5f, LocalRig.avatar._speed, 3);
        Use("Player/Speed multiplier", "1");
        Frame();
        Assert.Equal(3f, LocalRig.avatar._speed, 3);
    }

    [Fact]
    public void FreezeStopsTheRigAndHandsBackOnlyTheBodiesItFroze()
    {
        var hand = LocalRig.physicsRig.leftHand.GetComponent<Rigidbody>();
        // The hand is already kinematic before the freeze, so unfreezing must leave it kinematic.
        hand.isKinematic = true;
        Pelvis.velocity = Vector3.up;
        Use("Player/Freeze player");
        Frame();
        Assert.True(Pelvis.isKinematic);
        Assert.Equal(Vector3.zero, Pelvis.velocity);
        Use("Player/Freeze player");
        Frame();
        Assert.False(Pelvis.isKinematic);
        Assert.True(hand.isKinematic);
    }

    [Fact]
    public void FlightMovesAlongTheLevelHeadDirectionLiftsAndStops()
    {
        Use("Movement/Flight");
        // The head faces +x and is pitched by 30 degrees, yet the stick moves the body level at 4
        // m/s, with no vertical part.
        Look(-30, 90);
        Stick("left", 0, 1);
        Frame();
        Assert.Equal(new Vector3(4, 0, 0), Pelvis.velocity);
        Stick("left", 0, 0);
        // Pushing the right stick forward lifts straight up at the same 4 m/s.
        Stick("right", 0, 1);
        Frame();
        Assert.Equal(new Vector3(0, 4, 0), Pelvis.velocity);
        Stick("right", 0, 0);
        Frame();
        Assert.Equal(Vector3.zero, Pelvis.velocity);
    }

    [Fact]
    public void NoclipDisablesTheRigCollidersAndEnablesExactlyThoseAgain()
    {
        var colliders = LocalRig.GetComponentsInChildren<Collider>(true);
        // One collider starts disabled and one is a trigger: noclip turns off the rest, leaves the
        // trigger enabled, and on undo re-enables only what it turned off.
        colliders[0].enabled = false;
        colliders[1].isTrigger = true;
        Use("Movement/Noclip");
        Frame();
        Assert.All(colliders.Skip(2), collider => Assert.False(collider.enabled));
        Assert.True(colliders[1].enabled);
        Use("Movement/Noclip");
        Frame();
        Assert.False(colliders[0].enabled);
        Assert.All(colliders.Skip(1), collider => Assert.True(collider.enabled));
    }

    [Fact]
    public void TeleportLandsOnTheFloorAheadAndMovesEveryRig()
    {
        Assert.Equal("Teleported.", Answer("Movement/Teleport to aim"));
        // Both the physics rig and the remap rig land 5 m ahead, 0.05 m above the floor.
        Assert.Equal(new Vector3(0, 0.05f, 5), Feet);
        Assert.Equal(new Vector3(0, 0.05f, 5), LocalRig.remapHeptaRig.centerOfPressure.position);
    }

    [Fact]
    public void TeleportStopsShortOfWallsAndNeedsAFloor()
    {
        Use("Movement/Teleport range (m)", "25");
        Assert.Equal("Teleported.", Answer("Movement/Teleport to aim"));
        // With 25 m of range the landing stops at z 5.45, short of the geometry, and from there
        // the next teleport is refused as blocked.
        Assert.Equal(5.45f, Feet.z, 3);
        Assert.Equal("Teleport blocked by nearby geometry.", Answer("Movement/Teleport to aim"));
        Look(-80, 180);
        Assert.Equal("No walkable landing in range.", Answer("Movement/Teleport to aim"));
    }

    [Fact]
    public void ResetPlayerOverridesRestoresSettingsAndTheRig()
    {
        Use("Player/God mode");
        Use("Movement/Noclip");
        Use("Player/Speed multiplier", "2");
        Frame();
        // The reset also clears the settings themselves, so the God mode row reads OFF afterwards.
        Assert.Equal("Player movement, collision and gravity restored.", Answer("Utilities/Reset player overrides"));
        Assert.Equal("God mode = OFF", Describe(Find("RalvoRo/Player/God mode")));
        Assert.Equal(Health.HealthMode.Normal, Health.healthMode);
        Assert.Equal(3f, LocalRig.avatar._speed);
        Assert.All(LocalRig.GetComponentsInChildren<Collider>(true), collider => Assert.True(collider.enabled));
    }

    [Fact]
    public void RestoreLeavesWhatTheGameChangedMeanwhile()
    {
        Use("Player/God mode");
        Use("Player/Speed multiplier", "2");
        Frame();
        // The game changes both values while the overrides are active, so undoing them must keep
        // Mortal and 5 instead of writing back the saved values.
        Health.healthMode = Health.HealthMode.Mortal;
        LocalRig.avatar._speed = 5;
        Use("Player/God mode");
        Use("Player/Speed multiplier", "1");
        Frame();
        Assert.Equal(Health.HealthMode.Mortal, Health.healthMode);
        Assert.Equal(5f, LocalRig.avatar._speed);
    }

    [Fact]
    public void ANewRigIsTakenOnlyAfterTheOldOneIsRestored()
    {
        Use("Player/God mode");
        Use("Player/Speed multiplier", "2");
        Frame();
        var old = LocalRig;
        // BuildRig makes a new rig: the old rig gets its values back, and the new one takes the
        // overrides, with speed 3 × 2 = 6.
        BuildRig();
        Frame();
        Assert.Same(LocalRig, Player.RigManager);
        Assert.Equal(Health.HealthMode.Normal, old.health.healthMode);
        Assert.Equal(3f, old.avatar._speed);
        Assert.Equal(Health.HealthMode.Invincible, LocalRig.health.healthMode);
        Assert.Equal(6f, LocalRig.avatar._speed);
    }
}
