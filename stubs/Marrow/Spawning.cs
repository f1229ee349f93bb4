// Stand-in for the game's Marrow SDK content: the asset warehouse and its crates, the spawner that
// builds a registered crate's object a frame after it is asked, and the pool that objects go back to.
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Warehouse
{
    public sealed class Barcode(string id)
    {
        public string ID { get; } = id;
    }

    public class Crate(string barcode, string title, params string[] tags)
    {
        public Barcode Barcode { get; } = new(barcode);
        public string Title { get; } = title;
        public List<string> Tags { get; } = tags.ToList();
    }

    public sealed class SpawnableCrate(string barcode, string title, params string[] tags) : Crate(barcode, title, tags);

    public sealed class SpawnableCrateReference(string barcode)
    {
        public Barcode Barcode { get; } = new(barcode);
    }

    public sealed class AssetWarehouse(IEnumerable<Crate> crates)
    {
        readonly List<Crate> crates = crates.ToList();
        public static AssetWarehouse Instance { get; set; }

        public List<T> GetCrates<T>(string palletBarcode = null) where T : Crate => crates.OfType<T>().ToList();
        internal Crate Find(string barcode) => crates.FirstOrDefault(crate => crate.Barcode.ID == barcode);
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public sealed class Spawnable
    {
        public SpawnableCrateReference crateRef { get; set; }
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class BehaviourBase : MonoBehaviour { }

    /// <summary>A wrapper made from a pointer reads and writes the native puppet master.</summary>
    public sealed class PuppetMaster : MonoBehaviour
    {
        BehaviourBase[] all = [];
        public PuppetMaster() { }
        public PuppetMaster(IntPtr pointer) : base(pointer) { }
        public BehaviourBase[] behaviours { get => Native<PuppetMaster>().all; set => Native<PuppetMaster>().all = value; }
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public sealed class Poolee : MonoBehaviour
    {
        /// <summary>Sends the object back to its pool.</summary>
        public void Despawn()
        {
            OnDespawnEvent();
            gameObject.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDespawnEvent() { }
    }

    public sealed class SpawnTask(SpawnAwaiter awaiter)
    {
        public SpawnAwaiter GetAwaiter() => awaiter;
    }

    public sealed class SpawnAwaiter
    {
        Poolee result;
        Exception failure;
        readonly List<Il2CppSystem.Action> continuations = new();
        public bool IsCompleted { get; private set; }

        public Poolee GetResult() => failure is not null ? throw failure : result;

        public void OnCompleted(Il2CppSystem.Action continuation)
        {
            if (IsCompleted) continuation.Invoke(); else continuations.Add(continuation);
        }

        internal void Complete(Poolee value, Exception error)
        {
            (result, failure, IsCompleted) = (value, error, true);
            foreach (var continuation in continuations) continuation.Invoke();
        }
    }

    public static class AssetSpawner
    {
        static readonly Dictionary<string, Spawnable> registered = new();
        static readonly List<Action> requests = new();

        public static void Register(Spawnable spawnable) => registered[spawnable.crateRef.Barcode.ID] = spawnable;

        public static SpawnTask SpawnAsync(Spawnable spawnable, Vector3 position, Quaternion rotation, Il2CppSystem.Nullable<Vector3> scale,
            Transform parent, bool ignorePolicy, Il2CppSystem.Nullable<int> groupId, Il2CppSystem.Action<GameObject> spawned,
            Il2CppSystem.Action<GameObject> despawned)
        {
            var awaiter = new SpawnAwaiter();
            requests.Add(() =>
            {
                var barcode = spawnable.crateRef.Barcode.ID;
                if (!registered.ContainsKey(barcode) || AssetWarehouse.Instance.Find(barcode) is not { } crate)
                {
                    awaiter.Complete(null, new InvalidOperationException($"Crate {barcode} is not registered."));
                    return;
                }
                var poolee = Build(crate, position, rotation);
                if (scale is { hasValue: true }) poolee.transform.localScale = scale.value;
                if (parent) poolee.transform.SetParent(parent, true);
                spawned?.Invoke(poolee.gameObject);
                awaiter.Complete(poolee, null);
            });
            return new SpawnTask(awaiter);
        }

        /// <summary>The crate's object: its title as the name, a pool entry, a body and a collider; an NPC also has a puppet master.</summary>
        static Poolee Build(Crate crate, Vector3 position, Quaternion rotation)
        {
            var item = new GameObject(crate.Title);
            item.transform.SetPositionAndRotation(position, rotation);
            item.AddComponent<Rigidbody>();
            item.AddComponent<Collider>();
            if (crate.Tags.Contains("NPC"))
            {
                var behaviour = item.AddComponent<BehaviourBase>();
                item.AddComponent<PuppetMaster>().behaviours = [behaviour];
            }
            return item.AddComponent<Poolee>();
        }

        /// <summary>Builds what was asked since the last frame; the game runs this once a frame.</summary>
        public static void Pump()
        {
            var due = requests.ToArray();
            requests.Clear();
            foreach (var request in due) request();
        }

        /// <summary>A fresh game has nothing registered and nothing asked.</summary>
        public static void Reset()
        {
            registered.Clear();
            requests.Clear();
        }
    }
}
