/*
 * Builds a searchable list of spawnable crates from the game's asset warehouse through reflection
 * and spawns the selected one from the pool, in a row in front of the player's head. Bind resolves
 * every reflected member and patches the pool's despawn event; CanBrowse and CanSpawn report which
 * of them were found. Spawn results come back through an awaiter callback into a queue, and Update
 * drains that queue to either track each result or despawn it. Tracked objects can be selected,
 * frozen, moved, scaled, restored or removed. Cleanup and ChangeScene bump epochs, so spawns that
 * finish after them are despawned instead of tracked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RalvoRo.Core;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace RalvoRo.Features;

internal sealed class SpawnTools
{
    /// <summary>
    /// In the filter, All matches every crate and Weapons also matches Firearms and Melee.
    /// </summary>
    internal enum Kind { All, Objects, Weapons, Firearms, Melee, NPCs, Vehicles }
    /// <summary>
    /// Barcode is unique within the catalog because Refresh drops duplicates, and Title falls back
    /// to the barcode when the crate has no usable title.
    /// </summary>
    private sealed record Crate(string Barcode, string Title, Kind Category);

    private readonly HubSettings settings;
    private readonly PlayerTools player;
    /// <summary>
    /// The Harmony prefix OnDespawn is static and reaches the instance through this field, which
    /// Bind sets, so the most recently bound instance receives despawn events.
    /// </summary>
    private static SpawnTools active;
    /// <summary>
    /// A tracked spawn whose pose is captured when Update adds it, so Restore can return to that
    /// pose later. Frozen and Paused record only what FreezeNpc changed, so Unfreeze reverts
    /// exactly those.
    /// </summary>
    private sealed class Spawned
    {
        internal readonly List<Rigidbody> Frozen = new();
        internal readonly List<Behaviour> Paused = new();
        internal Crate Crate { get; }
        internal Component Poolee { get; }
        internal Transform OriginalTransform { get; }
        internal Vector3 Origin { get; }
        internal Quaternion Rotation { get; }
        internal Vector3 Scale { get; }
        /// <summary>
        /// Set only when FreezeNpc actually disabled at least one behaviour or made at least one
        /// body kinematic.
        /// </summary>
        internal bool IsFrozen;
        /// <summary>
        /// Set by Manipulate; while false, Restore leaves the transform alone.
        /// </summary>
        internal bool Transformed;
        public Spawned(Crate crate, Component poolee)
        {
            Crate = crate;
            Poolee = poolee;
            // The transform is kept as a reference, while position, rotation and scale are struct
            // copies that stay fixed as the baseline.
            OriginalTransform = poolee.transform;
            Origin = poolee.transform.position;
            Rotation = poolee.transform.rotation;
            Scale = poolee.transform.localScale;
        }
    }

    /// <summary>
    /// SpawnSelected applies this cap to tracked and pending spawns counted together.
    /// </summary>
    private const int MaximumActive = 30;
    private readonly List<Crate> catalog = new();
    private readonly List<Crate> matches = new();
    private readonly List<Spawned> tracked = new();
    /// <summary>
    /// Maps a barcode to the Spawnable object already registered with the spawner, so each crate is
    /// registered only once per scene; ChangeScene clears it.
    /// </summary>
    private readonly Dictionary<string, object> registered = new(StringComparer.Ordinal);
    /// <summary>
    /// Complete adds entries from the awaiter callback and Update removes them. Each entry carries
    /// the epochs that were captured when the spawn was requested.
    /// </summary>
    private readonly ConcurrentQueue<(Crate Crate,Component Poolee,int Epoch,int NpcEpoch)> completed = new();
    private Func<object,object> warehouse,crateBarcode,getAwaiter;
    private Func<object,string> title,barcodeValue;
    private Func<object,object> tags,puppetBehaviours;
    private Func<object,Component> getResult;
    private ConstructorInfo crateReference,spawnable;
    private MethodInfo list,register,spawnAsync,onCompleted;
    private Action<object,object> setCrate;
    private Action<object> despawn;
    private Func<GameObject,object> puppet;
    /// <summary>
    /// epoch invalidates every outstanding request, and npcEpoch invalidates only NPC requests.
    /// pending counts callbacks registered in the current epoch that Update has not yet drained.
    /// </summary>
    private int matchIndex,trackedIndex,pending,epoch,npcEpoch;

    public SpawnTools(HubSettings settings, PlayerTools player)
    { this.settings = settings; this.player = player; Query = ""; }
    internal Kind Category { get; private set; }
    internal string Query { get; private set; }
    /// <summary>
    /// Tags is not required, so crates can still be listed while classification is unavailable.
    /// </summary>
    internal bool CanBrowse => list != null && warehouse != null && crateBarcode != null && barcodeValue != null && title != null;
    internal bool CanSpawn { get; private set; }
    /// <summary>
    /// For example, matchIndex 2 with 10 matches shows "3/10 · Title".
    /// </summary>
    internal string SelectedCrate => matches.Count is 0 ? "No matching crates" : $"{matchIndex + 1}/{matches.Count} · {matches[matchIndex].Title}";
    internal string SelectedObject => Current is { } item ? item.Crate.Title + (item.IsFrozen ? " [frozen]" : "") : "No tracked object";
    internal string Progress => $"{tracked.Count} active · {pending} pending";
    private Spawned Current => tracked.Count is 0 ? null : tracked[trackedIndex];

    internal void Bind(Harmony harmony)
    {
        active = this;
        var warehouseType = GameApi.Marrow("Warehouse.AssetWarehouse");
        var crateType = GameApi.Marrow("Warehouse.SpawnableCrate");
        var barcodeType = GameApi.MemberType(crateType,"Barcode");
        var spawnableType = GameApi.Marrow("Data.Spawnable");
        var crateReferenceType = GameApi.Marrow("Warehouse.SpawnableCrateReference");
        var spawnerType = GameApi.Marrow("Pool.AssetSpawner");
        var pooleeType = GameApi.Marrow("Pool.Poolee");
        var puppetType = GameApi.Marrow("PuppetMasta.PuppetMaster");
        warehouse = GameApi.Read<object>(warehouseType,"Instance");
        crateBarcode = GameApi.Read<object>(crateType,"Barcode");
        barcodeValue = GameApi.Read<string>(barcodeType,"ID");
        title = GameApi.Read<string>(crateType,"Title");
        tags = GameApi.Read<object>(crateType,"Tags");
        puppet = GameApi.ComponentLookup(puppetType,false);
        puppetBehaviours = GameApi.Read<object>(puppetType,"behaviours");
        // Picks the generic GetCrates overload that has one type argument and only defaulted
        // parameters, choosing the one with the fewest parameters, and closes it over the crate
        // type so Refresh can call it with defaults.
        if (crateType != null)
            list = warehouseType?.GetMethods().Where(method=>method.Name=="GetCrates" && method.IsGenericMethodDefinition && method.GetGenericArguments().Length==1 && method.GetParameters().All(parameter=>parameter.HasDefaultValue))
                .OrderBy(method=>method.GetParameters().Length).FirstOrDefault()?.MakeGenericMethod(crateType);
        // Without these types spawning cannot be set up, but the browsing members above are
        // already resolved, so CanBrowse can still be true.
        if (spawnableType is null || crateReferenceType is null || pooleeType is null) return;
        crateReference = crateReferenceType.GetConstructor(new[] {typeof(string)});
        spawnable = spawnableType.GetConstructor(Type.EmptyTypes);
        setCrate = GameApi.WriteBoxed(spawnableType,"crateRef");
        register = GameApi.Method(spawnerType,"Register",spawnableType);
        // This is the SpawnAsync signature. The overload with one more trailing callback is tried
        // first, then the nine-parameter form. SpawnSelected sizes its argument array to whichever
        // overload was found.
        var preferred = new[] {spawnableType,typeof(Vector3),typeof(Quaternion),typeof(Il2CppSystem.Nullable<Vector3>),typeof(Transform),typeof(bool),typeof(Il2CppSystem.Nullable<int>),typeof(Il2CppSystem.Action<GameObject>),typeof(Il2CppSystem.Action<GameObject>)};
        spawnAsync = GameApi.Method(spawnerType,"SpawnAsync",preferred.Append(typeof(Il2CppSystem.Action<GameObject>)).ToArray())
                     ?? GameApi.Method(spawnerType,"SpawnAsync",preferred);
        // Completion needs a chain of members: SpawnAsync's return type must expose GetAwaiter,
        // and the awaiter must expose GetResult and OnCompleted(Action).
        var awaiter = GameApi.Method(spawnAsync?.ReturnType,"GetAwaiter");
        getAwaiter = GameApi.Call<object>(awaiter);
        getResult = GameApi.Call<Component>(GameApi.Method(awaiter?.ReturnType,"GetResult"));
        onCompleted = GameApi.Method(awaiter?.ReturnType,"OnCompleted",typeof(Il2CppSystem.Action));
        despawn = GameApi.Action(GameApi.Method(pooleeType,"Despawn"));
        var hook = GameApi.Unique(pooleeType,"OnDespawnEvent");
        // CanSpawn becomes true only when every member resolved and the patch below succeeds;
        // otherwise SpawnSelected refuses to spawn.
        if (hook is null || despawn is null || !CanBrowse || spawnAsync is null || getAwaiter is null || getResult is null || onCompleted is null || crateReference is null || spawnable is null || setCrate is null || register is null) return;
        // A prefix on the poolee's despawn event lets OnDespawn drop tracked items that the game
        // despawns on its own.
        try { harmony.Patch(hook,prefix:new HarmonyMethod(typeof(SpawnTools),nameof(OnDespawn))); CanSpawn = true; }
        catch (Exception exception) { MelonLogger.Warning("Dalvonex: pool tracking hook unavailable: " + exception.Message); }
    }

    internal string Refresh()
    {
        // Instance is read as a static member, which is why the target passed is null.
        if (!CanBrowse || warehouse?.Invoke(null) is not { } source) return "The asset warehouse is not ready.";
        // Passes each parameter's default value, which works because Bind selected an overload
        // where every parameter has one.
        object crates = list.Invoke(source,list.GetParameters().Select(parameter=>parameter.DefaultValue).ToArray());
        var unique = new HashSet<string>(StringComparer.Ordinal);
        var found = new List<Crate>();
        foreach (object item in GameApi.Items(crates))
        {
            object identifier = crateBarcode.Invoke(item);
            string barcode = identifier is null ? null : barcodeValue.Invoke(identifier);
            // Crates with a blank barcode are skipped, and for a duplicate barcode only the first
            // crate is kept.
            if (string.IsNullOrWhiteSpace(barcode) || !unique.Add(barcode)) continue;
            string name = title.Invoke(item);
            found.Add(new Crate(barcode,string.IsNullOrWhiteSpace(name)?barcode:name,Classify(tags?.Invoke(item))));
        }
        // The case-insensitive title order is the order in which Browse steps through matches.
        found.Sort((left,right)=>StringComparer.OrdinalIgnoreCase.Compare(left.Title,right.Title));
        catalog.Clear();
        catalog.AddRange(found);
        ApplyFilter();
        return $"Indexed {catalog.Count} spawnable crates.";
    }

    /// <summary>
    /// An NPC or vehicle tag returns at once. Otherwise the later tag wins between Firearms and
    /// Melee, and Weapons applies only while the result is still Objects. For example,
    /// ["weapon","pistol"] gives Firearms, ["pistol","weapon"] stays Firearms, and
    /// ["melee","pistol"] gives Firearms.
    /// </summary>
    private static Kind Classify(object values)
    {
        Kind result = Kind.Objects;
        foreach (object item in GameApi.Items(values))
        {
            string tag = item.ToString()?.Trim().ToLowerInvariant();
            if (tag is "npc" or "npcs" or "enemy" or "enemies") return Kind.NPCs;
            if (tag is "vehicle" or "vehicles") return Kind.Vehicles;
            if (tag is "gun" or "guns" or "firearm" or "firearms" or "shotgun" or "pistol" or "rifle") result = Kind.Firearms;
            if (tag is "melee" or "melee weapon") result = Kind.Melee;
            if (result == Kind.Objects && tag is "weapon" or "weapons") result = Kind.Weapons;
        }
        return result;
    }

    /// <summary>
    /// With an empty catalog, Refresh builds it and applies the new category through its own
    /// ApplyFilter call.
    /// </summary>
    internal string SetCategory(Kind category)
    { Category = category; if (catalog.Count is 0) return Refresh(); ApplyFilter(); return $"{category}: {matches.Count} matching crates."; }

    internal string Search(string query)
    {
        Query = query.Trim();
        // The query is trimmed and then capped at 48 characters.
        if (Query.Length > 48) Query = Query[..48];
        if (catalog.Count is 0) return Refresh();
        ApplyFilter();
        return $"{matches.Count} matching crates.";
    }

    /// <summary>
    /// Rebuilds matches in catalog order and resets the selection to the first match.
    /// </summary>
    private void ApplyFilter()
    {
        matches.Clear();
        matchIndex = 0;
        foreach (Crate crate in catalog)
        {
            bool matchesCategory = Category == Kind.All || Category == crate.Category ||
                                   (Category == Kind.Weapons && crate.Category is Kind.Firearms or Kind.Melee);
            // An empty query matches every crate; otherwise the text must appear in the title or
            // barcode, ignoring case.
            bool matchesText = Query.Length is 0 || crate.Title.Contains(Query,StringComparison.OrdinalIgnoreCase) ||
                               crate.Barcode.Contains(Query,StringComparison.OrdinalIgnoreCase);
            if (matchesCategory && matchesText) matches.Add(crate);
        }
    }

    internal string Browse(int step)
    { if (matches.Count > 0) matchIndex = (matchIndex + step % matches.Count + matches.Count) % matches.Count; return SelectedCrate; }

    internal string SpawnSelected()
    {
        Transform head = player.Head;
        // A missing head transform means no playable scene is loaded.
        if (!CanSpawn || head == null || matches.Count is 0) return "Choose a crate and enter a playable scene first.";
        // For example, SpawnCount 5 with 27 tracked and 1 pending requests min(5, 2) = 2.
        int requested = Math.Min((int)settings.SpawnCount.Value, MaximumActive - tracked.Count - pending);
        if (requested <= 0) return "Spawn limit reached. Remove tracked objects first.";
        Crate crate = matches[matchIndex];
        object item = RegisterCrate(crate);
        float distance = settings.SpawnDistance.Value;
        // The spawn point is pulled 0.45 back from any surface hit, and spawning is refused when
        // less than 0.65 remains.
        if (player.TryRay(head.position,head.forward,distance,out RaycastHit hit)) distance = hit.distance-0.45f;
        if (distance < 0.65f) return "Spawn blocked by nearby geometry.";
        Vector3 center = head.position + head.forward*distance;
        // Flattening the look direction keeps the rotation yaw-only. When looking almost straight
        // up or down the flattened vector is nearly zero, so world forward is used instead.
        Vector3 forward = Vector3.ProjectOnPlane(head.forward,Vector3.up);
        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
        Quaternion rotation = Quaternion.LookRotation(forward)*Quaternion.Euler(0,settings.SpawnYaw.Value,0);
        // Captured so Update can tell whether Cleanup or ChangeScene ran before these spawns
        // finished.
        int requestEpoch = epoch;
        int requestNpcEpoch = npcEpoch;
        for (int index = 0; index < requested; index++)
        {
            // Spawns are spaced 1.15 apart along the rotated right axis and centred on the aim
            // point. With 3 requested, the offsets are -1.15, 0 and 1.15.
            Vector3 pose = center + rotation*Vector3.right*(index-(requested-1)*0.5f)*1.15f;
            // NPCs and vehicles always snap to the ground, and other crates only when SpawnFloor
            // is on. The ray starts 0.35 above the spot and reaches 5 down, and the object is
            // placed 0.08 above the hit.
            if ((settings.SpawnFloor.On || crate.Category is Kind.NPCs or Kind.Vehicles) &&
                player.TryRay(pose + Vector3.up*0.35f,Vector3.down,5,out RaycastHit ground)) pose = ground.point + Vector3.up*0.08f;
            // Both nullable arguments are passed with hasValue false. Slot 4 and any trailing
            // callback slots stay null.
            var spawnPosition = new Il2CppSystem.Nullable<Vector3>(Vector3.zero) { hasValue = false };
            var spawnPool = new Il2CppSystem.Nullable<int>(0) { hasValue = false };
            var request = new object[spawnAsync.GetParameters().Length];
            request[0] = item;
            request[1] = pose;
            request[2] = rotation;
            request[3] = spawnPosition;
            request[5] = false;
            request[6] = spawnPool;
            object task = spawnAsync.Invoke(null,request);
            object awaiter = getAwaiter.Invoke(task);
            // A request that yields no awaiter is not counted as pending.
            if (awaiter is null) continue;
            var callback = (Il2CppSystem.Action)new Action(() => Complete(crate,awaiter,requestEpoch,requestNpcEpoch));
            // pending is raised before the callback is registered and lowered again if
            // registration throws, before the exception is rethrown.
            pending++;
            try { onCompleted.Invoke(awaiter,new object[] {callback}); }
            catch { pending--; throw; }
        }
        return $"Requested {requested} × {crate.Title}.";
    }

    private object RegisterCrate(Crate crate)
    {
        if (registered.TryGetValue(crate.Barcode,out object item)) return item;
        item = spawnable.Invoke(null);
        setCrate.Invoke(item,crateReference.Invoke(new object[] {crate.Barcode}));
        register.Invoke(null,new[] {item});
        registered.Add(crate.Barcode,item);
        return item;
    }

    private void Complete(Crate crate, object awaiter, int requestEpoch, int requestNpcEpoch)
    {
        Component result = null;
        // A failed spawn is logged and still queued with a null poolee, so Update still lowers
        // pending for it.
        try { result = getResult.Invoke(awaiter); }
        catch (Exception exception) { MelonLogger.Warning("Dalvonex: spawn failed: " + exception.GetBaseException().Message); }
        completed.Enqueue((crate,result,requestEpoch,requestNpcEpoch));
    }

    internal bool Update(bool allowGameplay)
    {
        bool changed = false;
        while (completed.TryDequeue(out var result))
        {
            changed = true;
            // Only current-epoch results lower pending, because Cleanup and ChangeScene already
            // reset it to zero for older requests.
            if (result.Epoch == epoch) pending = Math.Max(0,pending-1);
            if (result.Poolee == null) continue;
            // Results from an old epoch, NPCs from an old NPC epoch, and any result while gameplay
            // is not allowed are despawned at once.
            if (result.Epoch != epoch || (result.Crate.Category == Kind.NPCs && result.NpcEpoch != npcEpoch) || !allowGameplay) despawn?.Invoke(result.Poolee);
            else
            {
                tracked.Add(new Spawned(result.Crate,result.Poolee));
                // The newest spawn becomes the selected object.
                trackedIndex = tracked.Count-1;
            }
        }
        // Unity's null check also drops objects that have been destroyed.
        int removed = tracked.RemoveAll(item=>item.Poolee == null);
        trackedIndex = Math.Clamp(trackedIndex,0,Math.Max(0,tracked.Count-1));
        return changed || removed != 0;
    }

    /// <summary>
    /// Runs before a poolee despawns, whoever triggers it. It restores rotation and scale but not
    /// position, and stops tracking the item without despawning it again.
    /// </summary>
    private static void OnDespawn(object __instance)
    {
        if (active is not { } owner || __instance is not Component component) return;
        int index = owner.tracked.FindIndex(item=>item.Poolee==component);
        if (index < 0) return;
        Spawned item = owner.tracked[index];
        owner.Restore(item,false);
        owner.tracked.RemoveAt(index);
        owner.trackedIndex = Math.Clamp(owner.trackedIndex,0,Math.Max(0,owner.tracked.Count-1));
    }

    internal string SelectTracked(int step)
    { if (tracked.Count > 0) trackedIndex = (trackedIndex + step % tracked.Count + tracked.Count) % tracked.Count; return SelectedObject; }
    internal string SelectNpc()
    {
        if (tracked.Count is 0) return "No tracked NPCs.";
        // Searches forward from the next index and wraps around, checking the current item last.
        // With 4 tracked at index 1, it checks 2, 3, 0 and then 1.
        for (int offset = 1; offset <= tracked.Count; offset++)
        {
            int index = (trackedIndex + offset) % tracked.Count;
            if (tracked[index].Crate.Category != Kind.NPCs) continue;
            trackedIndex = index;
            return SelectedObject;
        }
        return "No tracked NPCs.";
    }
    internal string RemoveSelected(bool npcOnly=false)
    { if (Current is not {} item || (npcOnly && item.Crate.Category != Kind.NPCs)) return npcOnly ? "Select a tracked NPC first." : "Select a tracked object first."; Remove(item); return "Removed " + item.Crate.Title + "."; }
    internal string Cleanup(bool npcsOnly=false)
    {
        // A full cleanup bumps epoch and zeroes pending, so spawns still in flight are despawned
        // when they arrive. An NPC-only cleanup bumps npcEpoch and lets pending count down
        // normally.
        if (npcsOnly) npcEpoch++; else { epoch++; pending = 0; }
        // The list is copied first because Remove changes tracked.
        var removed = tracked.Where(item=>!npcsOnly || item.Crate.Category == Kind.NPCs).ToArray();
        foreach (Spawned item in removed) Remove(item);
        return $"Removed {removed.Length} tracked {(npcsOnly ? "NPCs" : "objects")}.";
    }
    /// <summary>
    /// The item leaves tracked before it is despawned, so the OnDespawn prefix that the despawn
    /// triggers no longer finds it.
    /// </summary>
    private void Remove(Spawned item)
    {
        Restore(item,false);
        tracked.Remove(item);
        trackedIndex = Math.Clamp(trackedIndex,0,Math.Max(0,tracked.Count-1));
        if (item.Poolee != null) despawn?.Invoke(item.Poolee);
    }

    internal string FreezeNpc(bool freeze, bool all = false)
    {
        Spawned[] targets = all
            ? tracked.Where(item=>item.Crate.Category == Kind.NPCs).ToArray()
            : Current is {Crate.Category: Kind.NPCs} selected ? new[] {selected} : Array.Empty<Spawned>();
        int changed = 0;
        foreach (Spawned item in targets)
        {
            // Targets already in the requested state, and destroyed ones, are skipped.
            if (item.Poolee == null || item.IsFrozen == freeze) continue;
            if (freeze)
            {
                object puppetMaster = puppet?.Invoke(item.Poolee.gameObject);
                // Only behaviours that are enabled at this moment are disabled and recorded, so
                // unfreezing re-enables just those.
                foreach (var behaviour in GameApi.Items(puppetBehaviours?.Invoke(puppetMaster)).OfType<Behaviour>().Where(value=>value != null && value.enabled))
                {
                    behaviour.enabled = false;
                    item.Paused.Add(behaviour);
                }
                // Only active, non-kinematic bodies are touched, and their velocities are cleared
                // before they are made kinematic.
                foreach (var body in item.Poolee.GetComponentsInChildren<Rigidbody>(false).Where(value=>value != null && !value.isKinematic))
                {
                    body.velocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                    body.isKinematic = true;
                    item.Frozen.Add(body);
                }
                // An NPC with nothing to freeze is not counted and stays unfrozen.
                if (item.Frozen.Count is 0 && item.Paused.Count is 0) continue;
                item.IsFrozen = true;
            }
            else Unfreeze(item);
            changed++;
        }
        return changed is 0 ? "No compatible NPC changed." : $"{(freeze ? "Froze" : "Unfroze")} {changed} tracked NPC(s).";
    }

    internal string Manipulate(bool move = false)
    {
        // NPCs and vehicles are excluded, and so is a selection whose poolee was destroyed.
        if (Current is not { } item || item.Poolee == null || item.Crate.Category is Kind.NPCs or Kind.Vehicles) return "Select a tracked prop or weapon first.";
        Transform target = item.OriginalTransform;
        Transform head = player.Head;
        if (move) {
            if (head == null) return "No local aim transform.";
            float distance = settings.SpawnDistance.Value;
            if (player.TryRay(head.position,head.forward,distance,out RaycastHit hit)) distance = hit.distance - 0.45f;
            if (distance < 0.65f) return "Move blocked by nearby geometry.";
            // Moving changes only position, leaving rotation and scale as they are.
            target.position = head.position + head.forward * distance;
        } else {
            // Scale and yaw are applied relative to the captured pose rather than stacking.
            // Applying ObjectScale 2 twice to a captured scale of 1 still gives 2.
            target.localScale = item.Scale * settings.ObjectScale.Value;
            target.rotation = item.Rotation * Quaternion.Euler(0,settings.ObjectYaw.Value,0);
        }
        item.Transformed = true;
        return "Updated " + item.Crate.Title + ".";
    }

    internal string DescribeNpc()
    {
        if (Current is not { Crate.Category: Kind.NPCs } item) return "Select a tracked NPC first.";
        return SelectedObject + " · " + item.Crate.Barcode;
    }

    internal string ResetSelected()
    { if (Current is not { } item || item.Poolee == null) return "Select a tracked object first."; Restore(item,true); return "Restored " + item.Crate.Title + "."; }
    internal void ResetObjects()
    { foreach (Spawned item in tracked) Restore(item,true); }

    /// <summary>
    /// Destroyed behaviours and bodies are skipped, and the lists are cleared so a later freeze
    /// starts fresh.
    /// </summary>
    private static void Unfreeze(Spawned item)
    {
        foreach (Behaviour behaviour in item.Paused) if (behaviour != null) behaviour.enabled = true;
        foreach (Rigidbody body in item.Frozen) if (body != null) body.isKinematic = false;
        item.Paused.Clear();
        item.Frozen.Clear();
        item.IsFrozen = false;
    }

    /// <summary>
    /// Always unfreezes. The pose is reset only if Manipulate changed it, and position only when
    /// asked.
    /// </summary>
    private void Restore(Spawned item, bool position)
    {
        Unfreeze(item);
        if (!item.Transformed || item.OriginalTransform == null) return;
        if (position) item.OriginalTransform.position = item.Origin;
        item.OriginalTransform.rotation = item.Rotation;
        item.OriginalTransform.localScale = item.Scale;
        item.Transformed = false;
    }

    /// <summary>
    /// Bumping epoch makes spawns still in flight despawn on arrival. Tracked objects are restored
    /// but not despawned, and the registered spawnables are forgotten so they are registered again
    /// in the next scene.
    /// </summary>
    internal void ChangeScene()
    {
        epoch++;
        pending = 0;
        foreach (Spawned item in tracked) Restore(item,false);
        tracked.Clear();
        registered.Clear();
        trackedIndex = 0;
    }
}
