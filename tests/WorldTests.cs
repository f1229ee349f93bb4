/*
 * Tests the World, Player, Spawning, Utilities and Settings pages, checking what the mod changes
 * in the engine and what it puts back. Several tests follow a lifecycle event: a Fusion session
 * starting and ending, a scene load, a restart or a quit. Each shows that changes are undone and,
 * where the event allows, applied again. Settings are checked through the preferences file in
 * MelonLoader's user data folder.
 */
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using static Game.Game;

namespace RalvoRo.Tests;

public sealed class WorldTests : GameTest
{
    /// <summary>
    /// The element is looked up again on each read, so the text is always current.
    /// </summary>
    static string Status => Find("RalvoRo/Player/Status").ElementName;

    [Fact]
    public void GravityMultiplierScalesGravityFromTheGamesBaseline()
    {
        Use("World/Gravity multiplier", "0.5");
        Frame();
        // Half of the default -9.81 gives -4.905.
        Assert.Equal(new Vector3(0, -4.905f, 0), Physics.gravity);
        Physics.gravity = new Vector3(0, -20, 0);
        Frame();
        // The game's own -20 becomes the new baseline and is scaled to -10. The Movement page's
        // gravity element sets the same multiplier, so setting it to 1 leaves the game's -20.
        Assert.Equal(new Vector3(0, -10, 0), Physics.gravity);
        Use("Movement/Gravity multiplier", "1");
        Frame();
        Assert.Equal(new Vector3(0, -20, 0), Physics.gravity);
    }

    [Fact]
    public void TimeScaleScalesTimeAndTheFixedStep()
    {
        Use("World/Time scale", "0.5");
        Frame();
        // Half speed also halves the fixed step, from 0.02 to 0.01. A scale of 1 restores both
        // values.
        Assert.Equal((0.5f, 0.01f), (Time.timeScale, Time.fixedDeltaTime));
        Use("World/Time scale", "1");
        Frame();
        Assert.Equal((1f, 0.02f), (Time.timeScale, Time.fixedDeltaTime));
    }

    [Fact]
    public void ResetWorldOverridesRestoresGravityTimeAndTrackedEdits()
    {
        Use("Spawning/Search by name or barcode", "ball");
        Use("Spawning/Spawn selected");
        Frame();
        Use("World/Gravity multiplier", "2");
        Use("World/Object scale", "2");
        Use("World/Apply scale and rotation");
        Frame();
        Assert.Equal("World overrides and tracked object edits restored.", Answer("Utilities/Reset world overrides"));
        Assert.Equal(new Vector3(0, -9.81f, 0), Physics.gravity);
        // The ball stays spawned after the reset, and only its applied scale returns to one.
        Assert.Equal(Vector3.one, Assert.Single(Spawned).transform.localScale);
    }

    [Fact]
    public void UtilitiesShowTheirDialogsAndNoFallDamageHasNoElement()
    {
        Use("Utilities/About RalvoRo");
        Assert.StartsWith("RalvoRo 0.2.3 · by Dalvonex · ", Dialog);
        Use("Utilities/Controller help");
        Assert.Equal("Left X + Y opens/closes. Aim with right hand, press A to select.", Dialog);
        // Fall damage has no menu element under Player.
        Assert.Null(TryFind("RalvoRo/Player/No fall damage"));
    }

    [Fact]
    public void SettingsAreSavedLoadedResetAndKeptForTheNextRun()
    {
        var file = Path.Combine(MelonUtils.UserDataDirectory, "MelonPreferences.cfg");
        Use("Player/God mode");
        Use("Settings/Save settings");
        Assert.Contains("[RalvoRo]", File.ReadAllText(file));
        // Saving writes a RalvoRo section with god mode on stored as 1.0.
        Assert.Contains("GodMode = 1.0", File.ReadAllText(file));
        Use("Player/God mode");
        Use("Settings/Load saved settings");
        Frame();
        // Turning god mode off and then loading brings back the saved ON state.
        Assert.Equal("God mode = ON", Describe(Find("RalvoRo/Player/God mode")));
        Start("RalvoRo");
        Wait(0.4f);
        // The mod is started again, and 0.4 s later the menu still shows the saved value.
        Assert.Equal("God mode = ON", Describe(Find("RalvoRo/Player/God mode")));
        Use("Settings/Restore defaults and save");
        // Restoring defaults saves at once and writes 0.0.
        Assert.Contains("GodMode = 0.0", File.ReadAllText(file));
    }

    [Fact]
    public void AFusionServerPausesTheToolsAndRestoresTheirChanges()
    {
        Fusion(false);
        Wait(1.1f);
        Assert.Equal("Status: Single-player tools ready.", Status);
        Use("Player/God mode");
        Use("World/Gravity multiplier", "0.5");
        Frame();
        Use("Spawning/Search by name or barcode", "ball");
        Use("Spawning/Spawn selected");
        Fusion(true);
        Frame();
        Assert.Equal("Status: Tools are paused in Fusion sessions.", Status);
        // Within one frame of Fusion(true), god mode, gravity and the spawned ball are all undone.
        Assert.Equal(Health.HealthMode.Normal, LocalRig.health.healthMode);
        Assert.Equal(new Vector3(0, -9.81f, 0), Physics.gravity);
        Assert.Empty(Spawned);
        Use("Player/Restore health");
        // While paused, commands answer with this dialog instead of acting.
        Assert.Equal("Tools are paused in Fusion sessions.", Dialog);
        Fusion(false);
        Wait(0.1f);
        Assert.Equal("Status: Single-player tools ready.", Status);
        // Within 0.1 s of leaving the session, god mode is back on the rig.
        Assert.Equal(Health.HealthMode.Invincible, LocalRig.health.healthMode);
    }

    [Fact]
    public void ASceneChangeRestoresTheOldRigWaitsAndReappliesToTheNewOne()
    {
        Use("Player/God mode");
        Use("World/Gravity multiplier", "0.5");
        Use("Spawning/Search by name or barcode", "ball");
        Use("Spawning/Spawn selected");
        Frame();
        var old = LocalRig.health;
        LoadScene();
        Assert.Equal(Health.HealthMode.Normal, old.healthMode);
        // The load resets the old rig's health and the gravity before any new rig is used.
        Assert.Equal(new Vector3(0, -9.81f, 0), Physics.gravity);
        Wait(0.3f);
        Assert.Equal("Status: Waiting for the local player rig.", Status);
        // After 0.3 s the mod is still waiting for the rig, and the spawned ball is no longer
        // counted as active or pending.
        Assert.Equal("Refresh warehouse · 0 active · 0 pending", Find("RalvoRo/Spawning/Refresh warehouse").ElementName);
        Wait(0.1f);
        Assert.Equal(Health.HealthMode.Invincible, LocalRig.health.healthMode);
        // Another 0.1 s later, god mode and the halved gravity are on the new rig.
        Assert.Equal(new Vector3(0, -4.905f, 0), Physics.gravity);
    }

    [Fact]
    public void ShutdownRestoresEverythingAndRemovesItsPatches()
    {
        Use("Player/God mode");
        Use("World/Time scale", "0.5");
        Frame();
        Quit();
        Assert.Equal(Health.HealthMode.Normal, LocalRig.health.healthMode);
        Assert.Equal(1f, Time.timeScale);
        Assert.Null(TryFind("RalvoRo"));
        // Quitting undoes god mode and time scale, removes the menu root, and leaves no Harmony
        // patches under the mod's ID.
        Assert.False(Harmony.HasAnyPatches("Dalvonex.RalvoRo"));
    }
}
