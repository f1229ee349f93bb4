// What the player sees of the mod's VR panel, and where the right controller points on it.
using System.Globalization;
using UnityEngine;

namespace Game;

public static partial class Game
{
    static GameObject PanelRoot => GameObject.Find("RalvoRo · VR Panel");

    /// <summary>Aims the right controller at a point of the open panel, in panel units.</summary>
    public static void Point(float x, float y)
    {
        var panel = PanelRoot ?? throw new ArgumentException("The VR panel is not open.");
        var controller = LocalRig.rightController.transform;
        controller.rotation = Quaternion.LookRotation(panel.transform.TransformPoint(new Vector3(x, y, -0.024f)) - controller.position);
    }

    /// <summary>
    /// The open panel's visible text, a line for each height from top to bottom and left to right
    /// on it, each text with its x and each line with its y in panel units.
    /// </summary>
    public static string[] PanelText()
    {
        var panel = PanelRoot;
        if (panel is null) return ["(the VR panel is closed)"];
        var texts = panel.GetComponentsInChildren<TextMesh>(false).Where(item => item.text.Length > 0)
            .Select(item => (Item: item.text, At: panel.transform.InverseTransformPoint(item.transform.position)))
            .OrderByDescending(item => item.At.y).ThenBy(item => item.At.x).ToList();
        var lines = new List<string>();
        while (texts.Count > 0)
        {
            float top = texts[0].At.y;
            var line = texts.TakeWhile(item => top - item.At.y < 0.01f).OrderBy(item => item.At.x).ToList();
            texts.RemoveRange(0, line.Count);
            lines.Add($"{N(top),6} | " + string.Join("  ·  ", line.Select(item => $"{item.Item} [{N(item.At.x)}]")));
        }
        return lines.ToArray();
    }

    static string N(float value) => value.ToString("0.000", CultureInfo.InvariantCulture);
}
