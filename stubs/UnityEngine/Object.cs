// Stand-in for Unity's object model: identity of native objects, the scene's live GameObjects,
// components and transforms. No rendering and no simulation.
namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        /// <summary>Every live GameObject of the scene, in creation order.</summary>
        internal static readonly List<GameObject> Live = new();
        string _name = "";
        bool _destroyed;

        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        private protected Object Self => Native<Object>();
        public virtual string name { get => Self._name; set => Self._name = value; }
        internal bool Destroyed => Self._destroyed;

        static bool Dead(Object value) => value is null || value.Destroyed;
        public static bool operator ==(Object left, Object right) =>
            Dead(left) || Dead(right) ? Dead(left) && Dead(right) : left.Pointer == right.Pointer;
        public static bool operator !=(Object left, Object right) => !(left == right);
        public static implicit operator bool(Object value) => !Dead(value);
        public override bool Equals(object other) => other is Object value ? this == value : other is null && Dead(this);
        public override int GetHashCode() => Pointer.GetHashCode();

        /// <summary>
        /// Destruction happens at once here, like DestroyImmediate, so the target compares equal to
        /// null straight after the call; Unity's Destroy waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (Dead(target)) return;
            switch (target)
            {
                case GameObject gameObject:
                    foreach (var child in gameObject.transform.Children.ToArray()) Destroy(child.gameObject);
                    foreach (var component in gameObject.Components) component.Self._destroyed = true;
                    gameObject.transform.SetParent(null, false);
                    Live.Remove(gameObject);
                    break;
                // Here a Transform takes its whole GameObject with it, whereas Unity refuses to
                // destroy a Transform component and logs an error.
                case Transform transform: Destroy(transform.gameObject); return;
                case Component component: component.gameObject.Components.Remove((Component)component.Self); break;
            }
            target.Self._destroyed = true;
        }

        /// <summary>The components of a type on every active object.</summary>
        public static T[] FindObjectsOfType<T>() where T : Component =>
            Live.Where(item => item.activeInHierarchy).SelectMany(item => item.Components.OfType<T>()).ToArray();

        /// <summary>
        /// Unity keeps only root objects and warns for any other, whereas this stub marks the root
        /// above whatever object it is given.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var gameObject = target as GameObject ?? (target as Component)?.gameObject;
            if (gameObject is not null) gameObject.transform.Root.gameObject.persistent = true;
        }
    }

    public class Component : Object
    {
        GameObject _gameObject;
        internal bool _enabled = true;

        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        internal void Attach(GameObject owner) => _gameObject = owner;
        public GameObject gameObject => ((Component)Self)._gameObject;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        private protected bool Enabled { get => ((Component)Self)._enabled; set => ((Component)Self)._enabled = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : Component =>
            (T)gameObject.GetComponentInParent(new Il2CppSystem.Type(typeof(T)), false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get => Enabled; set => Enabled = value; }
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        internal bool persistent;
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            Live.Add(this);
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here: no OnEnable or OnDisable runs, unlike in Unity.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.Attach(this);
            Components.Add(component);
            if (component is TextMesh) AddComponent<MeshRenderer>();
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// The name is compared whole here, whereas Unity reads a name that contains '/' as a path
        /// down the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Live.FirstOrDefault(item => item.activeInHierarchy && item.name == name);

        public Component GetComponentInParent(Il2CppSystem.Type type, bool includeInactive)
        {
            for (var node = transform; node is not null; node = node.parent)
                if ((includeInactive || node.gameObject.activeInHierarchy) &&
                    node.gameObject.Components.FirstOrDefault(type.Managed.IsInstanceOfType) is { } found) return found;
            return null;
        }

        public Component GetComponentInChildren(Il2CppSystem.Type type, bool includeInactive) =>
            GetComponentsInChildren<Component>(includeInactive).FirstOrDefault(type.Managed.IsInstanceOfType);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.Components.OfType<T>());
            foreach (var child in node.Children) Collect(child, includeInactive, found);
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        Transform _parent;
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;

        public Transform parent => _parent;
        internal Transform Root => _parent is null ? this : _parent.Root;
        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
            var scale = newParent is null ? Vector3.one : newParent.lossyScale;
            _localScale = new Vector3(worldScale.x / scale.x, worldScale.y / scale.y, worldScale.z / scale.z);
        }

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            position = worldPosition;
            rotation = worldRotation;
        }

        public void SetLocalPositionAndRotation(Vector3 local, Quaternion localTurn)
        {
            _localPosition = local;
            _localRotation = localTurn;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = _localPosition + _localRotation * Vector3.Scale(_localScale, point);
            return _parent is null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(_localRotation) * ((_parent is null ? point : _parent.InverseTransformPoint(point)) - _localPosition);
            return new Vector3(local.x / _localScale.x, local.y / _localScale.y, local.z / _localScale.z);
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public bool IsChildOf(Transform ancestor)
        {
            for (var node = this; node is not null; node = node._parent)
                if (ReferenceEquals(node, ancestor)) return true;
            return false;
        }
    }

    public static class Application
    {
        /// <summary>Ends the game: every object goes, and the engine's globals are back to their defaults.</summary>
        public static void Quit()
        {
            // The process keeps running after this; in a Unity player, Quit ends the application.
            foreach (var gameObject in Object.Live.ToArray()) Object.Destroy(gameObject);
            Time.Reset();
            Physics.gravity = new Vector3(0, -9.81f, 0);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Unloads the scene: every object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void LoadScene(string sceneName)
        {
            // sceneName is ignored and no new scene's objects are created, whereas Unity builds
            // the named scene and finishes the load in the next frame.
            foreach (var gameObject in Object.Live.ToArray())
                if (gameObject.transform.parent is null && !gameObject.persistent) Object.Destroy(gameObject);
        }
    }
}
