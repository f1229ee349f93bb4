/*
 * Drives the Spawning, World and NPC rows against a warehouse of seven crates and checks what
 * reaches the scene through Spawned. Spawn sets the search text and quantity before pressing a
 * row, keeps the first line of the answer and then lets a frame pass so requested objects arrive.
 * Label likewise runs a frame so a row's name is current before it is read.
 */
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;
using static Game.Game;

namespace RalvoRo.Tests;

public sealed class SpawnTests : GameTest
{
    static string Label(string path)
    {
        Frame();
        return Find("RalvoRo/" + path).ElementName;
    }

    static string Spawn(string query, int quantity = 1, string row = "Spawning/Spawn selected")
    {
        Use("Spawning/Search by name or barcode", query);
        Use("Spawning/Quantity", quantity.ToString());
        var answer = Answer(row);
        Frame();
        return answer;
    }

    /// <summary>
    /// Single fails the test unless exactly one spawned item has that name.
    /// </summary>
    static GameObject Object(string name) => Spawned.Single(item => item.name == name).gameObject;

    [Fact]
    public void WarehouseIsIndexedFilteredByCategoryAndSearched()
    {
        Assert.Equal("Indexed 7 spawnable crates.", Answer("Spawning/Refresh warehouse"));
        var seen = new List<string>();
        // Seven presses go through every category and end on All; each answer is cut before "
        // matching" so only the name and count are compared.
        for (int press = 0; press < 7; press++) seen.Add(Answer("Spawning/Next crate category"));
        Assert.Equal(["Objects: 3", "Weapons: 2", "Firearms: 1", "Melee: 1", "NPCs: 1", "Vehicles: 1", "All: 7"],
            seen.Select(text => text[..text.IndexOf(" matching", StringComparison.Ordinal)]));
        // Surrounding spaces and upper case still match the two crates, Ball and Barrel.
        Use("Spawning/Search by name or barcode", "  SPAWNABLE.B  ");
        Assert.Equal("Spawn selected · 1/2 · Ball", Label("Spawning/Spawn selected"));
        // Previous wraps from the first result to the last, and Next wraps back.
        Use("Spawning/Previous result");
        Assert.Equal("Spawn selected · 2/2 · Barrel", Label("Spawning/Spawn selected"));
        Use("Spawning/Next result");
        Assert.Equal("Spawn selected · 1/2 · Ball", Label("Spawning/Spawn selected"));
        // A 60-character search is cut to 48 characters and then matches nothing.
        Use("Spawning/Search by name or barcode", new string('x', 60));
        Frame();
        Assert.Equal(48, Assert.IsType<BoneLib.BoneMenu.StringElement>(Find("RalvoRo/Spawning/Search by name or barcode")).Value.Length);
        Assert.Equal("Spawn selected · No matching crates", Label("Spawning/Spawn selected"));
    }

    [Fact]
    public void SpawnPlacesCopiesAcrossTheAimTurnedAndOnTheFloor()
    {
        Use("Spawning/Yaw (degrees)", "90");
        Use("Spawning/Place on surface");
        Assert.Equal("Requested 3 × Ball.", Spawn("ball", 3));
        Assert.Equal("Refresh warehouse · 3 active · 0 pending", Label("Spawning/Refresh warehouse"));
        // The three copies sit 1.15 m apart along the aim around z 2, rest on the floor at 0.08
        // and face +x because of the 90-degree yaw.
        Assert.Equal([3.15f, 2f, 0.85f], Spawned.Select(item => MathF.Round(item.transform.position.z, 2)));
        Assert.All(Spawned, item => Assert.Equal(0.08f, item.transform.position.y, 3));
        Assert.All(Spawned, item => Assert.Equal(new Vector3(1, 0, 0), item.transform.forward));
    }

    [Fact]
    public void SpawnIsBlockedByNearGeometryAndLimitedToThirty()
    {
        Use("Spawning/Place on surface");
        // Six rounds of five reach 30, so the next request is refused.
        for (int round = 0; round < 6; round++) Spawn("ball", 5);
        Assert.Equal("Spawn limit reached. Remove tracked objects first.", Spawn("ball"));
        Assert.Equal(30, Spawned.Length);
        Look(0, 180);
        LocalRig.physicsRig.transform.position = new Vector3(0, 0, 1);
        Assert.Equal("Removed 30 tracked objects.", Answer("Spawning/Clear tracked spawns"));
        Look(0, 0);
        LocalRig.physicsRig.transform.position = new Vector3(0, 0, 5.2f);
        Assert.Equal("Spawn blocked by nearby geometry.", Spawn("ball"));
    }

    [Fact]
    public void TrackedObjectsAreSelectedAndRemovedThroughThePool()
    {
        Spawn("ball");
        Spawn("barrel");
        // The most recently spawned object is selected first.
        Assert.Equal("Next tracked object · Barrel", Label("Spawning/Next tracked object"));
        Use("Spawning/Next tracked object");
        Assert.Equal("Next tracked object · Ball", Label("Spawning/Next tracked object"));
        Assert.Equal("Removed Ball.", Answer("Spawning/Remove selected"));
        // The comparison uses == so that Unity's overloaded null check applies; the Barrel keeps
        // its Poolee.
        Assert.False(Object("Barrel").GetComponent<Poolee>() == null);
        Assert.Single(Spawned);
        Assert.Equal("Removed 1 tracked objects.", Answer("Spawning/Clear tracked spawns"));
        Assert.Empty(Spawned);
    }

    [Fact]
    public void ScaleAndYawApplyFromTheSpawnPoseMoveAndRestore()
    {
        Spawn("ball");
        var ball = Object("Ball").transform;
        Use("World/Object scale", "2");
        Use("World/Object yaw", "90");
        Use("World/Apply scale and rotation");
        // Applying twice still gives scale 2 and yaw 90, because both are set from the spawn pose
        // rather than stacked.
        Use("World/Apply scale and rotation");
        Assert.Equal(new Vector3(2, 2, 2), ball.localScale);
        Assert.Equal(new Vector3(1, 0, 0), ball.forward);
        Look(0, -90);
        Use("World/Move selected to aim");
        // Facing -x, the object moves 2 m ahead at the aim height of 1.7.
        Assert.Equal(new Vector3(-2, 1.7f, 0), ball.position);
        Assert.Equal("Restored Ball.", Answer("World/Restore selected transform"));
        // Restore puts back the spawn pose at z 2 and scale 1.
        Assert.Equal((new Vector3(0, 1.7f, 2), Vector3.one), (ball.position, ball.localScale));
        Use("Spawning/Clear tracked spawns");
        Use("NPCs/Browse NPC crates");
        // With an NPC selected instead of a prop, the transform row refuses.
        Spawn("", 1, "NPCs/Spawn selected NPC");
        Assert.Equal("Select a tracked prop or weapon first.", Answer("World/Apply scale and rotation"));
    }

    [Fact]
    public void ObjectsTheGameDespawnsLeaveTheListRestored()
    {
        Spawn("ball");
        Use("World/Object scale", "2");
        Use("World/Apply scale and rotation");
        var ball = Object("Ball");
        // A despawn made by the game through the pool undoes the applied scale and drops the
        // object from the active count.
        ball.GetComponent<Poolee>().Despawn();
        Assert.Equal(Vector3.one, ball.transform.localScale);
        Assert.Equal("Refresh warehouse · 0 active · 0 pending", Label("Spawning/Refresh warehouse"));
    }

    [Fact]
    public void NpcsAreBrowsedSpawnedFrozenInspectedAndRemoved()
    {
        Spawn("ball");
        // The NPC row refuses until Browse NPC crates has been used; the Ball spawned here stays
        // tracked until the end.
        Assert.Equal("Choose Browse NPC crates first.", Answer("NPCs/Spawn selected NPC"));
        Use("NPCs/Browse NPC crates");
        Assert.Equal("Requested 1 × Skeleton.", Spawn("", 1, "NPCs/Spawn selected NPC"));
        Use("NPCs/Select next spawned NPC");
        var npc = Object("Skeleton");
        var behaviour = npc.GetComponent<BehaviourBase>();
        Assert.Equal("Froze 1 tracked NPC(s).", Answer("NPCs/Freeze selected"));
        Assert.True(npc.GetComponent<Rigidbody>().isKinematic);
        Assert.False(behaviour.enabled);
        Assert.Equal("Skeleton [frozen] · Game.Content.Spawnable.Skeleton", Answer("NPCs/Inspect selected"));
        Assert.Equal("Unfroze 1 tracked NPC(s).", Answer("World/Unfreeze tracked NPCs"));
        Assert.True(behaviour.enabled);
        Assert.False(npc.GetComponent<Rigidbody>().isKinematic);
        Assert.Equal("Removed Skeleton.", Answer("NPCs/Remove selected"));
        // After the removal nothing is selected, so a second removal is refused.
        Assert.Equal("Select a tracked NPC first.", Answer("NPCs/Remove selected"));
        Assert.Equal("Ball", Assert.Single(Spawned).name);
    }

    [Fact]
    public void FreezeHandsBackOnlyWhatItFroze()
    {
        Use("NPCs/Browse NPC crates");
        Spawn("", 1, "NPCs/Spawn selected NPC");
        var npc = Object("Skeleton");
        // The NPC is kinematic before the freeze, so unfreezing must leave it kinematic.
        npc.GetComponent<Rigidbody>().isKinematic = true;
        Answer("World/Freeze tracked NPCs");
        Answer("World/Unfreeze tracked NPCs");
        Assert.True(npc.GetComponent<Rigidbody>().isKinematic);
    }

    [Fact]
    public void ArrivalsAfterACleanupOrASceneChangeAreDespawned()
    {
        Use("NPCs/Browse NPC crates");
        // No frame passes between the request and the cleanup, so the NPC arrives afterwards and
        // must be despawned on arrival; the same holds for the Ball requested before the scene
        // load.
        Use("NPCs/Spawn selected NPC");
        Use("NPCs/Remove tracked NPCs");
        Frame();
        Assert.Empty(Spawned);
        Use("Spawning/Search by name or barcode", "ball");
        Use("Spawning/Spawn selected");
        LoadScene();
        Frame();
        Assert.Empty(Spawned);
        Assert.Equal("Refresh warehouse · 0 active · 0 pending", Label("Spawning/Refresh warehouse"));
    }
}
