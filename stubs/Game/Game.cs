// Stand-in for the game and its mod loader: starts the game, loads mods through their MelonInfo,
// runs frames, loads scenes, takes the player's input and reports what the game holds.
using System.Globalization;
using System.Reflection;
using System.Text;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace Game;

public static partial class Game
{
    /// <summary>Real seconds a frame lasts; each frame runs one physics step.</summary>
    public const float FrameSeconds = 0.02f;
    static readonly List<MelonMod> mods = new();
    static readonly HashSet<string> held = new();
    static float landAt;

    /// <summary>Starts the game afresh with the named mods, as the loader finds them.</summary>
    public static void Start(params string[] modNames)
    {
        Quit();
        Application.Quit();
        MelonLogger.Lines.Clear();
        Menu.Initialize();
        held.Clear();
        Il2CppSLZ.Marrow.Pool.AssetSpawner.Reset();
        Il2CppSLZ.Marrow.Warehouse.AssetWarehouse.Instance = new(Content);
        if (AppDomain.CurrentDomain.GetAssemblies().Any(item => item.GetName().Name == "LabFusion")) Fusion(false);
        Build();
        foreach (var name in modNames)
        {
            var mod = MelonMod.Load(Assembly.Load(name));
            mods.Add(mod);
            mod.OnInitializeMelon();
        }
        foreach (var mod in mods) mod.OnSceneWasLoaded(1, "Level");
    }

    static readonly Il2CppSLZ.Marrow.Data.CartridgeData Cartridge = new();
    public static Gun Pistol { get; private set; }

    static void Build()
    {
        BuildLevel();
        BuildRig();
        Cartridge.projectile.damageMultiplier = 1f;
        AmmoInventory.Instance = new AmmoInventory();
        Pistol = BuildPistol("Pistol", LocalRig.physicsRig.rightHand.transform.position);
        HoldItem("pistol");
    }

    /// <summary>Puts the pistol in the right hand, or empties it.</summary>
    public static void HoldItem(string item) =>
        LocalRig.physicsRig.rightHand.m_CurrentAttachedGO = item == "pistol" ? Pistol.gameObject : null;

    static Gun HeldGun => LocalRig.physicsRig.rightHand.m_CurrentAttachedGO?.GetComponent<Gun>();

    /// <summary>Pulls the trigger of the gun in the right hand.</summary>
    public static void Fire() => HeldGun?.Fire();

    /// <summary>The game's reload: rounds from the ammo pouch fill the held gun's magazine.</summary>
    public static void Reload()
    {
        if (HeldGun is not { } gun) return;
        var magazine = gun._magState;
        int taken = Math.Min(magazine.capacity - magazine.AmmoCount, AmmoInventory.Instance.cartridges);
        AmmoInventory.Instance.RemoveCartridge(magazine.cartridge, taken);
        magazine.AmmoCount += taken;
        gun.PullCartridge();
    }

    /// <summary>One frame: time advances, the controllers report, the physics step runs, then the update.</summary>
    public static void Frame()
    {
        Time.unscaledTime += FrameSeconds;
        LocalRig.leftController.SetButtons(held.Contains("left.a"), held.Contains("left.b"));
        LocalRig.rightController.SetButtons(held.Contains("right.a"), held.Contains("right.b"));
        var physics = LocalRig.physicsRig;
        if (!physics.physG.isGrounded && Time.unscaledTime >= landAt)
        {
            physics.physG.isGrounded = true;
            var pelvis = physics.torso.rbPelvis;
            pelvis.velocity = new Vector3(pelvis.velocity.x, 0, pelvis.velocity.z);
        }
        Il2CppSLZ.Marrow.Pool.AssetSpawner.Pump();
        foreach (var mod in mods) mod.OnFixedUpdate();
        foreach (var mod in mods) mod.OnUpdate();
    }

    public static void Wait(float seconds)
    {
        for (float waited = 0; waited < seconds - 1e-4f; waited += FrameSeconds) Frame();
    }

    /// <summary>Holds or releases a button: left.a, left.b, right.a, right.b.</summary>
    public static void Hold(string button, bool down)
    {
        if (down) held.Add(button); else held.Remove(button);
    }

    /// <summary>Presses the buttons together for one frame.</summary>
    public static void Press(params string[] buttons)
    {
        foreach (var button in buttons) Hold(button, true);
        Frame();
        foreach (var button in buttons) Hold(button, false);
    }

    public static void Stick(string hand, float x, float y) =>
        (hand == "left" ? LocalRig.leftController : LocalRig.rightController).thumbstick = new Vector2(x, y);

    /// <summary>Turns the head: pitch up is negative, yaw right is positive, in degrees.</summary>
    public static void Look(float pitch, float yaw) => LocalRig.physicsRig.head.localRotation = Quaternion.Euler(pitch, yaw, 0);

    /// <summary>The player's own jump; from the ground the player lands again after the rise and fall.</summary>
    public static void Jump()
    {
        bool grounded = LocalRig.physicsRig.physG.isGrounded;
        LocalRig.remapHeptaRig.Jump();
        if (grounded && !LocalRig.physicsRig.physG.isGrounded) landAt = Time.unscaledTime + 2 * RemapRig.JumpSpeed / -Physics.gravity.y;
    }

    /// <summary>The game's damage to the local player: none when invincible, and at 0 health the player is dead.</summary>
    public static void Hurt(float amount)
    {
        var health = LocalRig.health;
        if (health.healthMode == Health.HealthMode.Invincible) return;
        health.curr_Health = Math.Max(0, health.curr_Health - amount);
        if (health.curr_Health == 0) health.alive = false;
    }

    public static void LoadScene(string sceneName = "Level")
    {
        HelperMethods.Loading = true;
        // The loading screen shows for a frame while the old scene is still there.
        Frame();
        UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName);
        Build();
        foreach (var mod in mods) mod.OnSceneWasLoaded(1, sceneName);
        HelperMethods.Loading = false;
    }

    /// <summary>Unloads the mods.</summary>
    public static void Quit()
    {
        foreach (var mod in mods) mod.OnDeinitializeMelon();
        mods.Clear();
    }

    /// <summary>Loads the Fusion mod if it is not yet loaded, and puts the player in a server or out of it.</summary>
    public static void Fusion(bool server) => LabFusion.Network.NetworkInfo.HasServer = server;

    /// <summary>Heading in degrees, clockwise from +z seen from above.</summary>
    static float Yaw(Vector3 forward) => MathF.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;

    static string F(float value) => (value == 0 ? 0 : value).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>What the game holds: the player, the world, the held gun and the tracked objects.</summary>
    public static string State()
    {
        var text = new StringBuilder();
        var physics = LocalRig.physicsRig;
        var head = physics.head;
        var forward = head.forward;
        var health = LocalRig.health;
        text.AppendLine($"player: position {physics.centerOfPressure.position}, head {head.position} pitch {F(-MathF.Asin(forward.y) * Mathf.Rad2Deg)} yaw {F(Yaw(forward))}, grounded {physics.physG.isGrounded}");
        text.AppendLine($"health: {health.healthMode} {F(health.curr_Health)}/{F(health.max_Health)}{(health.alive ? "" : " dead")}, avatar speed {F(LocalRig.avatar._speed)}");
        var colliders = LocalRig.GetComponentsInChildren<Collider>(true);
        var bodies = physics.GetComponentsInChildren<Rigidbody>(true);
        text.AppendLine($"rig: pelvis velocity {physics.torso.rbPelvis.velocity}, colliders enabled {colliders.Count(item => item.enabled)}/{colliders.Length}, kinematic bodies {bodies.Count(item => item.isKinematic)}/{bodies.Length}");
        if (HeldGun is { } gun)
            text.AppendLine($"gun: {gun.name} magazine {gun._magState.AmmoCount}/{gun._magState.capacity}, chambered {gun.chamberedCartridge is not null}, pouch {AmmoInventory.Instance.cartridges}, last shot damage {F(gun.lastShotDamage)}, body velocity {gun.GetComponent<Rigidbody>().velocity}, {F(gun.roundsPerMinute)} rpm / {F(gun.roundsPerSecond)} per s / {F(gun.fireDuration)} s");
        else text.AppendLine("gun: nothing held");
        text.Append($"world: gravity {Physics.gravity}, time scale {F(Time.timeScale)}, fixed step {F(Time.fixedDeltaTime)}");
        foreach (var item in Spawned)
        {
            var place = item.transform;
            var behaviours = item.GetComponent<Il2CppSLZ.Marrow.PuppetMasta.PuppetMaster>()?.behaviours;
            text.Append($"\nobject: {item.name} at {place.position} yaw {F(MathF.Round(Yaw(place.forward), 1))} scale {F(place.localScale.x)}, kinematic {item.GetComponent<Rigidbody>().isKinematic}");
            if (behaviours is not null) text.Append($", behaviours {(behaviours.All(behaviour => behaviour.enabled) ? "on" : "off")}");
        }
        return text.ToString();
    }
}
