/*
 * Checks that starting the mod logs a feature summary, builds a RalvoRo menu page with eight
 * subpages in a fixed order, and shows the ready status.
 */
using BoneLib.BoneMenu;
using MelonLoader;

namespace RalvoRo.Tests;

public sealed class StartTests : GameTest
{
    [Fact]
    public void LoaderStartsTheModAndAttachesItsPagesAfterTheSettle()
    {
        // The pattern fixes the version and the jump, flight and XR input flags, but lets any text
        // stand between flight and XR input.
        Assert.Contains(MelonLogger.Lines, line => System.Text.RegularExpressions.Regex.IsMatch(line,
            @"^\[RalvoRo\] RalvoRo 0\.2\.3: jump=True, flight=True, .* XR input=True\.$"));
        var root = Assert.IsType<Page>(Game.Game.Find("RalvoRo"));
        Assert.Equal(["Player", "Weapons", "Spawning", "Movement", "World", "NPCs", "Utilities", "Settings"],
            root.Elements.Select(element => element.ElementName));
        Assert.Equal("Status: Single-player tools ready.", Game.Game.Find("RalvoRo/Player/Status").ElementName);
    }
}
