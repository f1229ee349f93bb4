// The in-game menu as a player uses it: BoneMenu's elements found by path and worked by hand.
using System.Globalization;
using System.Text;
using BoneLib.BoneMenu;

namespace Game;

public static partial class Game
{
    /// <summary>An element is named by its name, or by the part before the value it shows (" · " or ": ").</summary>
    static IEnumerable<string> Names(Element element)
    {
        yield return element.ElementName;
        yield return element.ElementName.Split(" · ")[0];
        yield return element.ElementName.Split(": ")[0];
    }

    /// <summary>Follows a path of element names, which may themselves hold a slash, from the root.</summary>
    public static Element TryFind(string path) => Walk(Page.Root, path.Trim('/'));

    static Element Walk(Element at, string rest)
    {
        if (rest.Length == 0) return at;
        foreach (var element in (at as Page)?.Elements ?? [])
            foreach (var name in Names(element))
                if (rest == name) return element;
                else if (rest.StartsWith(name + "/") && Walk(element, rest[(name.Length + 1)..]) is { } found) return found;
        return null;
    }

    public static Element Find(string path) => TryFind(path) ?? throw new ArgumentException($"No menu element {path}.");

    /// <summary>
    /// Uses a menu element: a function is pressed, a bool toggled (or set by on/off), a float set to
    /// the value or stepped with + and -, a string submitted. Returns the element as it shows then.
    /// </summary>
    public static string Use(string path, string value = null)
    {
        var element = Find(path);
        switch (element)
        {
            case FunctionElement function: function.Press(); break;
            case BoolElement toggle when value is null: toggle.Toggle(); break;
            case BoolElement toggle: toggle.Set(value is "on" or "true" or "1"); break;
            case FloatElement number when value is "+" or "-": number.Step(value == "+" ? 1 : -1); break;
            case FloatElement number: number.Set(float.Parse(value, CultureInfo.InvariantCulture)); break;
            case StringElement text: text.Submit(value ?? ""); break;
        }
        return Describe(element);
    }

    public static string Describe(Element element) => element switch
    {
        Page page => page.ElementName + "/",
        BoolElement toggle => $"{toggle.ElementName} = {(toggle.Value ? "ON" : "OFF")}",
        FloatElement number => $"{number.ElementName} = {F(number.Value)}",
        StringElement text => $"{text.ElementName} = \"{text.Value}\"",
        _ => element.ElementName,
    };

    /// <summary>Every page and element under the root, indented by depth.</summary>
    public static string Tree()
    {
        var text = new StringBuilder();
        void List(Page page, int depth)
        {
            foreach (var element in page.Elements)
            {
                text.Append(' ', depth * 2).AppendLine(Describe(element));
                if (element is Page child) List(child, depth + 1);
            }
        }
        List(Page.Root, 0);
        return text.ToString().TrimEnd();
    }
}
