/*
 * Owns the mod's lifetime: it builds the feature objects and menu, binds their hooks, and then
 * gates them each frame on whether the local scene is ready and no LabFusion server is present.
 * Initialize must succeed before Update, FixedUpdate or ChangeScene do anything. An exception in
 * those frame calls sets disabled, which keeps the tools off for the rest of this runtime. The
 * allowed flag reaches PlayerTools and WeaponTools through lambdas, so changing it here switches
 * their features without further calls. Restore runs when allowed falls, on a scene change, on a
 * fault and on Dispose.
 */
using BoneLib;
using RalvoRo.Features;
using RalvoRo.Menu;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace RalvoRo.Core;

internal sealed class HubRuntime(MelonLogger.Instance log, Harmony harmony) : IDisposable
{
    readonly MelonLogger.Instance _log = log;
    readonly Harmony _harmony = harmony;
    readonly HubSettings settings = new();
    PlayerTools? player;
    WeaponTools? weapons;
    SpawnTools? spawn;
    WorldTools? world;
    HubMenu? menu;
    VrPanel? panel;
    /// <summary>
    /// Compiled reader for the static NetworkInfo.HasServer member; it stays null until the
    /// LabFusion assembly is found and binding succeeds.
    /// </summary>
    Func<object, bool>? fusionServer;
    /// <summary>
    /// Once this is true, IsNetworked treats any failure to read the server state as networked.
    /// </summary>
    bool fusionDetected;
    bool ready;
    bool allowed;
    bool disabled;
    bool chordHeld;
    /// <summary>
    /// Scene settle deadline; it starts at zero, so the first scene is not delayed.
    /// </summary>
    float sceneReadyAt;
    float nextFusionCheck;
    string reason = "Waiting for the local player rig.";

    internal void Initialize()
    {
        try
        {
            // Loads the referenced Marrow assembly first, so later by-name lookups of Marrow types
            // can resolve.
            EnsureMarrow();
            player = new PlayerTools(settings, () => allowed);
            weapons = new WeaponTools(settings, player, () => allowed);
            spawn = new SpawnTools(settings, player);
            world = new WorldTools(settings);
            // Each area binds on its own: a failed hook is logged as a warning and the remaining
            // areas still bind.
            Bind("player", () => player.Bind(_harmony));
            Bind("weapons", () => weapons.Bind(_harmony));
            Bind("spawning", () => spawn.Bind(_harmony));
            BindFusion();
            menu = new HubMenu(settings, player, weapons, spawn, CanAct, () => reason,
                TogglePanel, ResetPlayer, ResetWorld);
            panel = new VrPanel(menu, player, _log);
            // Set only after every object exists. An exception before this point leaves ready
            // false and sets disabled, so Update never sees a half-built runtime.
            ready = true;
            _log.Msg($"RalvoRo {Main.Version}: jump={player.CanJump}, flight={player.CanFly}, weapon hooks={weapons.CanMagazine}, warehouse={spawn.CanBrowse}, pooled spawn={spawn.CanSpawn}, XR input={player.CanInput}.");
        }
        catch (Exception exception)
        {
            _log.Error($"RalvoRo could not initialize: {exception.GetBaseException().Message}");
            disabled = true;
        }
    }

    static void EnsureMarrow()
    {
        // Loads Marrow only when BoneLib's assembly references it and RigManager cannot yet be
        // found.
        foreach (var name in typeof(Player).Assembly.GetReferencedAssemblies())
            if (name.Name == "Il2CppSLZ.Marrow" && GameApi.Marrow("RigManager") is null)
                System.Reflection.Assembly.Load(name);
    }

    void Bind(string area, Action bind)
    {
        try { bind(); }
        catch (Exception exception) { _log.Warning($"Dalvonex {area} binding: {exception.GetBaseException().Message}"); }
    }

    void BindFusion()
    {
        var assembly = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(item => item.GetName().Name == "LabFusion");
        // Without LabFusion nothing changes; Update retries this once per second until the
        // assembly appears.
        if (assembly is null) return;
        fusionDetected = true;
        Bind("Fusion compatibility", () =>
            fusionServer = GameApi.Read<bool>(assembly.GetType("LabFusion.Network.NetworkInfo"), "HasServer"));
    }

    bool IsNetworked()
    {
        if (!fusionDetected) return false;
        // A missing or throwing reader counts as networked, so the tools pause whenever the
        // session state cannot be confirmed. HasServer is static, so the instance argument goes
        // unused.
        try { return fusionServer?.Invoke(null!) ?? true; }
        catch { return true; }
    }

    bool CanAct() => allowed && !IsNetworked();

    internal void Update()
    {
        if (!ready || disabled) return;
        try
        {
            // Timed with unscaled time, so the check keeps its one-second pace even when TimeScale
            // slows the game.
            if (!fusionDetected && Time.unscaledTime >= nextFusionCheck)
            {
                nextFusionCheck = Time.unscaledTime + 1.0f;
                BindFusion();
            }

            bool networked = IsNetworked();
            // Local play needs three things: the post-scene delay has passed, the player head
            // exists, and no level load is in progress.
            bool localSafe = Time.unscaledTime >= sceneReadyAt && player!.Head != null && !Loading();
            bool available = !networked & localSafe;
            // Only the drop from allowed to not allowed restores state, so Restore is not repeated
            // on every paused frame. Entering a networked session also runs the spawner's
            // scene-change handling.
            if (allowed && !available)
            {
                Restore();
                if (networked) spawn!.ChangeScene();
            }
            allowed = available;
            var status = networked ? "Tools are paused in Fusion sessions." :
                localSafe ? "Single-player tools ready." : "Waiting for the local player rig.";
            // The menu is invalidated only when the status text actually changes.
            if (reason != status)
            {
                reason = status;
                menu!.Invalidate();
            }

            menu!.TryAttach();
            if (spawn!.Update(allowed)) menu!.Invalidate();
            if (allowed)
            {
                world!.Update();
                weapons!.Update();
            }

            // Edge-triggered: the panel toggles once when the chord is first pressed, not on every
            // frame it is held.
            var chord = player!.Chord;
            if (chord && !chordHeld) TogglePanel();
            chordHeld = chord;
            panel!.Update();
            menu.SyncBoneMenu();
        }
        catch (Exception exception) { Fault(exception); }
    }

    internal void FixedUpdate()
    {
        if (!allowed || disabled) return;
        // Physics-step player work runs only while allowed, and it is told whether the panel is
        // open.
        try { player!.FixedUpdate(panel!.Visible); }
        catch (Exception exception) { Fault(exception); }
    }

    /// <summary>BoneLib can observe a transient internal null while a map is changing.</summary>
    static bool Loading()
    {
        try { return HelperMethods.IsLoading(); }
        catch (NullReferenceException) { return true; }
    }

    string TogglePanel()
    {
        // Returns a message for the menu instead of opening the panel during a load or the settle
        // delay.
        if (Time.unscaledTime < sceneReadyAt || Loading())
            return "Wait for the scene to finish loading before opening the VR panel.";
        return panel!.Toggle();
    }

    string ResetPlayer()
    {
        // Resets only the player-related settings, then restores the player and updates the world.
        settings.Noclip.Reset();
        settings.Flight.Reset();
        settings.Freeze.Reset();
        settings.Speed.Reset();
        settings.Jump.Reset();
        settings.FlySpeed.Reset();
        settings.God.Reset();
        settings.Gravity.Reset();
        player!.Restore();
        world!.Update();
        return "Player movement, collision and gravity restored.";
    }

    string ResetWorld()
    {
        settings.Gravity.Reset();
        settings.TimeScale.Reset();
        world!.Restore();
        spawn!.ResetObjects();
        return "World overrides and tracked object edits restored.";
    }

    void Restore()
    {
        // Clears allowed first, so the lambdas held by the tools report false during restoration.
        // Each restore is isolated, so one failure does not stop the others.
        allowed = false;
        Bind("player restore", () => player?.Restore());
        Bind("weapon restore", () => weapons?.Reset());
        Bind("world restore", () => world?.Restore());
    }

    internal void ChangeScene()
    {
        if (!ready || disabled) return;
        Restore();
        BindFusion();
        Bind("scene cleanup", spawn!.ChangeScene);
        panel!.Hide();
        // Gives the new scene 0.35 seconds of unscaled time before the tools can become allowed or
        // the panel can open.
        sceneReadyAt = Time.unscaledTime + 0.35f;
        menu!.Invalidate();
    }

    void Fault(Exception exception)
    {
        // Nothing in this class clears disabled, so after a fault Update and FixedUpdate return
        // early from then on.
        disabled = true;
        _log.Error($"RalvoRo paused after a runtime error: {exception.GetBaseException().Message}");
        Restore();
        Bind("fault cleanup", () => spawn?.Cleanup(false));
        Bind("fault panel cleanup", () => panel?.Hide());
        Bind("fault menu cleanup", () => menu?.Detach());
    }

    public void Dispose()
    {
        disabled = true;
        Restore();
        Bind("spawn cleanup", () => spawn?.Cleanup(false));
        Bind("panel cleanup", () => panel?.Dispose());
        Bind("menu cleanup", () => menu?.Detach());
        // Removes the Harmony patches made through this instance, after the features have restored
        // their state.
        Bind("hook cleanup", () => _harmony.UnpatchSelf());
    }
}
