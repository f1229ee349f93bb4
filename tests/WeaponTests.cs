/*
 * Tests the Weapons menu against the pistol in the player's hand. Each test opens options by their
 * menu path and steps frames so the mod can react. Most tests switch an option off again to show
 * the game's own behaviour comes back. A second pistol built in the level shows that only the held
 * gun is changed.
 */
using Il2CppSLZ.Marrow;
using UnityEngine;
using static Game.Game;

namespace RalvoRo.Tests;

public sealed class WeaponTests : GameTest
{
    /// <summary>
    /// The test treats a negative z velocity on the held pistol's rigidbody as recoil.
    /// </summary>
    static Vector3 Kick => Pistol.GetComponent<Rigidbody>().velocity;

    /// <summary>
    /// A frame follows each shot so per-frame effects are in place before anything is checked.
    /// </summary>
    static void Shoot()
    {
        Fire();
        Frame();
    }

    [Fact]
    public void InfiniteReserveKeepsThePouchOnReload()
    {
        Use("Weapons/Infinite reserve ammo");
        Shoot();
        Shoot();
        Reload();
        Assert.Equal(10, Pistol._magState.AmmoCount);
        // After two shots and a reload, the magazine is back at 10 and the pouch is still 60. With
        // the option off, one shot and a reload take one cartridge, leaving 59.
        Assert.Equal(60, AmmoInventory.Instance.cartridges);
        Use("Weapons/Infinite reserve ammo");
        Shoot();
        Reload();
        Assert.Equal(59, AmmoInventory.Instance.cartridges);
    }

    [Fact]
    public void InfiniteMagazineKeepsTheMagazineFull()
    {
        Use("Weapons/Infinite magazine");
        Shoot();
        Assert.Equal(10, Pistol._magState.AmmoCount);
        Use("Weapons/Infinite magazine");
        Shoot();
        Assert.Equal(9, Pistol._magState.AmmoCount);
    }

    [Fact]
    public void NoRecoilStillsTheGunButNotWhatTheShotHits()
    {
        var target = BuildPistol("Target", Pistol.transform.position + Vector3.forward * 2).GetComponent<Rigidbody>();
        Use("Weapons/No recoil");
        Shoot();
        Assert.Equal(Vector3.zero, Kick);
        // The target two units ahead is still pushed forward, so only the shooter's kick is
        // removed.
        Assert.True(target.velocity.z > 0);
        Use("Weapons/No recoil");
        Shoot();
        Assert.True(Kick.z < 0);
    }

    [Fact]
    public void DamageMultiplierScalesTheShotOnly()
    {
        Use("Weapons/Damage multiplier", "2");
        Shoot();
        Assert.Equal(60f, Pistol.lastShotDamage);
        // The cartridge's projectile multiplier stays at 1, so the doubling lands on the shot and
        // not on shared ammo data.
        Assert.Equal(1f, Pistol.chamberedCartridge.projectile.damageMultiplier);
    }

    [Fact]
    public void FireRateMultiplierAppliesToTheHeldGunUntilItLeavesTheHand()
    {
        Use("Weapons/Fire rate multiplier", "2");
        Frame();
        // With a multiplier of 2, the 600 RPM baseline becomes 1200 RPM. That is 1200 / 60 = 20
        // rounds per second and 1 / 20 = 0.05 s per shot.
        Assert.Equal((1200f, 20f, 0.05f), (Pistol.roundsPerMinute, Pistol.roundsPerSecond, Pistol.fireDuration));
        HoldItem("nothing");
        Frame();
        // With the hand empty the pistol reads 600, 10 and 0.1 again, so the override follows the
        // hand and not the gun.
        Assert.Equal((600f, 10f, 0.1f), (Pistol.roundsPerMinute, Pistol.roundsPerSecond, Pistol.fireDuration));
        HoldItem("pistol");
        Frame();
        Use("Weapons/Fire rate multiplier", "1");
        Frame();
        Assert.Equal(600f, Pistol.roundsPerMinute);
    }

    [Fact]
    public void RefillEmptyMagazineRefillsOnlyAnEmptyOne()
    {
        Use("Weapons/Refill empty magazine");
        Shoot();
        Wait(0.3f);
        // One shot leaves 9 rounds, and no refill happens because the magazine is not empty.
        Assert.Equal(9, Pistol._magState.AmmoCount);
        for (int shot = 0; shot < 9; shot++) Shoot();
        Wait(0.2f);
        // Nine more shots empty the magazine, and within 0.2 s it holds 10 again.
        Assert.Equal(10, Pistol._magState.AmmoCount);
    }

    [Fact]
    public void InspectDescribesTheHeldGun()
    {
        Use("Weapons/Inspect held weapon");
        Assert.Equal("Pistol: 11 rounds | 600 RPM", Dialog);
        HoldItem("nothing");
        Frame();
        Use("Weapons/Inspect held weapon");
        Assert.Equal("Hold a compatible weapon to inspect it.", Dialog);
    }

    [Fact]
    public void ResetWeaponOverridesRestoresSettingsAndRates()
    {
        Use("Weapons/No recoil");
        Use("Weapons/Fire rate multiplier", "3");
        Frame();
        Use("Weapons/Reset weapon overrides");
        Assert.Equal("Weapon overrides restored.", Dialog);
        // The rate is restored at once. The menu elements are read one frame later.
        Assert.Equal(600f, Pistol.roundsPerMinute);
        Frame();
        Assert.Equal(["No recoil = OFF", "Fire rate multiplier = 1"],
            [Describe(Find("RalvoRo/Weapons/No recoil")), Describe(Find("RalvoRo/Weapons/Fire rate multiplier"))]);
    }

    [Fact]
    public void ARateTheGameChangedBecomesTheBaselineAndIsNeverOverwritten()
    {
        Use("Weapons/Fire rate multiplier", "2");
        Frame();
        Pistol.roundsPerMinute = 300;
        Frame();
        // The game sets 300 while the multiplier is 2, so 300 becomes the baseline and the next
        // frame doubles it to 600.
        Assert.Equal(600f, Pistol.roundsPerMinute);
        Pistol.roundsPerMinute = 900;
        Use("Weapons/Fire rate multiplier", "1");
        Frame();
        // The 900 the game set is kept when the multiplier goes back to 1.
        Assert.Equal(900f, Pistol.roundsPerMinute);
    }

    [Fact]
    public void AGunLyingInTheLevelIsNeverChanged()
    {
        var lying = BuildPistol("Lying pistol", new Vector3(0, 1, 3));
        Use("Weapons/Infinite magazine");
        Use("Weapons/No recoil");
        Use("Weapons/Fire rate multiplier", "2");
        Frame();
        lying.Fire();
        // Even with three overrides active, the lying pistol loses a round, recoils and keeps 600
        // RPM.
        Assert.Equal(9, lying._magState.AmmoCount);
        Assert.True(lying.GetComponent<Rigidbody>().velocity.z < 0);
        Assert.Equal(600f, lying.roundsPerMinute);
    }
}
