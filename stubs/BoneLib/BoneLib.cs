// Stand-in for BoneLib: the local player's rig as the game registers it, the loading flag, and
// BoneMenu's pages and elements with the menu's own actions and dialog.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        /// <summary>The local rig, registered by the game when it builds one.</summary>
        public static RigManager RigManager { get; set; }
        public static PhysicsRig PhysicsRig => RigManager ? RigManager.physicsRig : null;
        public static RemapRig RemapRig => RigManager ? RigManager.remapHeptaRig : null;
        public static BaseController LeftController => RigManager ? RigManager.leftController : null;
        public static BaseController RightController => RigManager ? RigManager.rightController : null;
        public static Hand LeftHand => PhysicsRig ? PhysicsRig.leftHand : null;
        public static Hand RightHand => PhysicsRig ? PhysicsRig.rightHand : null;
        public static Transform Head => PhysicsRig ? PhysicsRig.head : null;
    }

    public static class HelperMethods
    {
        /// <summary>Set by the game while it loads a scene.</summary>
        public static bool Loading { get; set; }
        /// <summary>
        /// Here the answer is only the Loading flag that the stub game sets around a scene load,
        /// unlike BoneLib, which reads the game's own scene streaming status.
        /// </summary>
        public static bool IsLoading() => Loading;
    }
}

namespace BoneLib.BoneMenu
{
    public static class Menu
    {
        /// <summary>The dialog on screen, if any.</summary>
        public static (string Title, string Message)? Dialog { get; private set; }

        /// <summary>Opens the menu afresh: an empty root page and no dialog.</summary>
        public static void Initialize()
        {
            Page.Root = new Page("Root", Color.white);
            Dialog = null;
        }

        /// <summary>
        /// This stub only records the title and message and prints them to the console, unlike
        /// BoneLib, which shows the dialog in the game's menu.
        /// </summary>
        public static void DisplayDialog(string title, string message)
        {
            Dialog = (title, message);
            Console.WriteLine($"[Dialog] {title}: {message}");
        }
    }

    public abstract class Element(string name, Color color)
    {
        public string ElementName { get; set; } = name;
        public Color ElementColor { get; set; } = color;
    }

    public sealed class Page(string name, Color color) : Element(name, color)
    {
        public static Page Root { get; internal set; }
        public List<Element> Elements { get; } = new();

        T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }

        public Page CreatePage(string name, Color color, int maxElements, bool createLink) => Add(new Page(name, color));
        public void RemovePage(Page page) => Elements.Remove(page);
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, color, value, callback));
        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback) =>
            Add(new FloatElement(name, color, value, increment, min, max, callback));
        public StringElement CreateString(string name, Color color, string value, Action<string> callback) => Add(new StringElement(name, color, value, callback));
    }

    public sealed class FunctionElement(string name, Color color, Action callback) : Element(name, color)
    {
        public void Press() => callback?.Invoke();
    }

    /// <summary>Setting Value from code does not call back; the menu's own actions do.</summary>
    public sealed class BoolElement(string name, Color color, bool value, Action<bool> callback) : Element(name, color)
    {
        public bool Value { get; set; } = value;
        public void Set(bool value)
        {
            Value = value;
            callback?.Invoke(value);
        }
        public void Toggle() => Set(!Value);
    }

    public sealed class FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : Element(name, color)
    {
        public float Value { get; set; } = value;
        public void Set(float value)
        {
            Value = Math.Clamp(value, min, max);
            callback?.Invoke(Value);
        }
        public void Step(int direction) => Set(Value + direction * increment);
    }

    public sealed class StringElement(string name, Color color, string value, Action<string> callback) : Element(name, color)
    {
        public string Value { get; set; } = value;
        public void Submit(string value)
        {
            Value = value;
            callback?.Invoke(value);
        }
    }
}
