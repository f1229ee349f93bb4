// Stand-in for the game itself: its level, the player's rig and content, built as the game builds them.
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Game;

public static partial class Game
{
    public static RigManager LocalRig { get; private set; }

    static GameObject Solid(string name, Vector3 position, Vector3 size, Transform parent = null)
    {
        var solid = new GameObject(name);
        if (parent is not null) solid.transform.SetParent(parent, false);
        solid.transform.localPosition = position;
        solid.transform.localScale = size;
        solid.AddComponent<Collider>();
        return solid;
    }

    /// <summary>A floor whose top is y = 0 and a wall across +z whose face is 6 m ahead of the start.</summary>
    static void BuildLevel()
    {
        Solid("Floor", new Vector3(0, -0.5f, 0), new Vector3(100, 1, 100));
        Solid("Wall", new Vector3(0, 2.5f, 6.25f), new Vector3(100, 5, 0.5f));
    }

    /// <summary>The game's pistol: a 10-round magazine, a round chambered, 600 rounds a minute.</summary>
    public static Gun BuildPistol(string name, Vector3 position)
    {
        var pistol = Solid(name, position, new Vector3(0.05f, 0.15f, 0.2f));
        pistol.AddComponent<Rigidbody>();
        var gun = pistol.AddComponent<Gun>();
        gun._magState = new MagazineState(Cartridge, 10);
        gun.PullCartridge();
        gun._magState.Refill();
        return gun;
    }

    /// <summary>The warehouse's crates: props, a firearm, a melee weapon, an NPC and a vehicle.</summary>
    static readonly Crate[] Content =
    [
        new SpawnableCrate("Game.Content.Spawnable.Ball", "Ball", "Prop"),
        new SpawnableCrate("Game.Content.Spawnable.Barrel", "Barrel", "Prop"),
        new SpawnableCrate("Game.Content.Spawnable.WoodenCrate", "Wooden Crate", "Prop"),
        new SpawnableCrate("Game.Content.Spawnable.Pistol", "Pistol", "Weapon", "Pistol"),
        new SpawnableCrate("Game.Content.Spawnable.Sword", "Sword", "Weapon", "Melee"),
        new SpawnableCrate("Game.Content.Spawnable.Skeleton", "Skeleton", "NPC"),
        new SpawnableCrate("Game.Content.Spawnable.Cart", "Go-Kart", "Vehicle"),
    ];

    /// <summary>The objects the spawner built that are out of their pool.</summary>
    public static Il2CppSLZ.Marrow.Pool.Poolee[] Spawned => GameObject.FindObjectsOfType<Il2CppSLZ.Marrow.Pool.Poolee>();

    static T Part<T>(string name, Transform parent, Vector3 position) where T : Component, new()
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        return part.transform as T ?? part.AddComponent<T>();
    }

    static Rigidbody Body(string name, Transform parent, Vector3 position, Vector3 size)
    {
        return Solid(name, position, size, parent).AddComponent<Rigidbody>();
    }

    /// <summary>The player's rig at the origin facing +z, the head at 1.7 m, registered with BoneLib.</summary>
    public static void BuildRig()
    {
        var manager = new GameObject("[RigManager]").AddComponent<RigManager>();
        var root = manager.transform;
        var physics = Part<PhysicsRig>("PhysicsRig", root, Vector3.zero);
        physics.centerOfPressure = Part<Transform>("CenterOfPressure", physics.transform, Vector3.zero);
        physics.torso = new PhysTorso { rbPelvis = Body("Pelvis", physics.transform, new Vector3(0, 1f, 0), new Vector3(0.3f, 0.3f, 0.2f)) };
        var feet = Solid("Feet", new Vector3(0, 0.1f, 0), new Vector3(0.3f, 0.2f, 0.3f), physics.transform);
        physics.physG = feet.AddComponent<PhysGrounder>();
        physics.head = Solid("Head", new Vector3(0, 1.7f, 0), new Vector3(0.2f, 0.25f, 0.2f), physics.transform).transform;
        physics.leftHand = Body("Hand (left)", physics.transform, new Vector3(-0.25f, 1.2f, 0.3f), Vector3.one * 0.1f).gameObject.AddComponent<Hand>();
        physics.rightHand = Body("Hand (right)", physics.transform, new Vector3(0.25f, 1.2f, 0.3f), Vector3.one * 0.1f).gameObject.AddComponent<Hand>();
        physics.marrowEntity = new MarrowEntity(physics.transform);
        manager.leftController = Part<BaseController>("Controller (left)", physics.transform, new Vector3(-0.25f, 1.2f, 0.3f));
        manager.rightController = Part<BaseController>("Controller (right)", physics.transform, new Vector3(0.25f, 1.2f, 0.3f));
        var remap = Part<RemapRig>("RemapRig", root, Vector3.zero);
        remap.centerOfPressure = Part<Transform>("CenterOfPressure", remap.transform, Vector3.zero);
        remap.physicsRig = physics;
        manager.physicsRig = physics;
        manager.remapHeptaRig = remap;
        manager.remapRigs = [physics, remap];
        manager.health = root.gameObject.AddComponent<Health>();
        manager.avatar = root.gameObject.AddComponent<Avatar>();
        LocalRig = manager;
        Player.RigManager = manager;
    }
}
