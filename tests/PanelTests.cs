/*
 * Exercises the VR panel through simulated controllers: the left A and B chord opens and closes
 * it, the right controller points at a spot given by two numbers, and right A selects. Effects are
 * read from PanelText, from the menu elements the panel drives, from dialogs, and from the panel
 * object and its pointer line.
 */
using UnityEngine;
using static Game.Game;

namespace RalvoRo.Tests;

public sealed class PanelTests : GameTest
{
    /// <summary>
    /// GameObject.Find gives null while the panel is closed, and the open and scene-change tests
    /// rely on that.
    /// </summary>
    static GameObject Panel => GameObject.Find("RalvoRo · VR Panel");
    static string Text => string.Join("\n", PanelText());
    /// <summary>
    /// The first line renderer under the panel is taken as the pointer, enabled while the ray hits
    /// the panel; the lookup includes inactive children.
    /// </summary>
    static bool Pointed => Panel.GetComponentsInChildren<LineRenderer>(true)[0].enabled;

    /// <summary>
    /// The wait matters because a press made straight after the chord is not taken, as
    /// NothingIsSelectedWhileThePanelOpens shows.
    /// </summary>
    static void Open()
    {
        Press("left.a", "left.b");
        Wait(0.2f);
    }

    /// <summary>
    /// The frame before the press lets the pointer settle on the target, and the frame after lets
    /// the selection take effect before it is read.
    /// </summary>
    static void Click(float x, float y)
    {
        Point(x, y);
        Frame();
        Press("right.a");
        Frame();
    }

    /// <summary>
    /// Holding both buttons opens the panel 1.15 m ahead at height 1.58, facing +z; a new chord
    /// closes it only after the release of A has been seen for a frame.
    /// </summary>
    [Fact]
    public void TheChordOpensThePanelAheadOfTheHeadOncePerPress()
    {
        Hold("left.a", true);
        Hold("left.b", true);
        Wait(0.1f);
        Assert.Equal(new Vector3(0, 1.58f, 1.15f), Panel.transform.position);
        Assert.Equal(Vector3.forward, Panel.transform.forward);
        Hold("left.a", false);
        Frame();
        Press("left.a", "left.b");
        Assert.Null(Panel);
        Use("Settings/Toggle VR panel");
        Assert.Equal("VR panel open.", Dialog);
        Use("Settings/Toggle VR panel");
        Assert.Equal("VR panel closed.", Dialog);
    }

    [Fact]
    public void ThePanelShowsTheSectionItsRowsPagesAndStatus()
    {
        Open();
        // Each string only has to appear somewhere in the joined text; the entries ending in …
        // show that long labels are cut short.
        foreach (var shown in new[] { "RalvoRo [", "QUEST  0.2.3", "Player [-0.481]", "Settings [-0.481]", "Player [-0.222]",
            "Health, locomotion and local rig overrides", "God mode [-0.206]  ·  OFF", "Restore health [-0.206]  ·  Open  >",
            "Infinite reser… [", "No fall damage [-0.206]  ·  Locked", "1 / 2", "X + Y to close · Right A to select" })
            Assert.Contains(shown, Text);
    }

    [Fact]
    public void PointingAndSelectingWorksTabsTogglesSlidersActionsAndPages()
    {
        Open();
        Click(0.15f, 0.127f);
        Assert.Equal("God mode = ON", Describe(Find("RalvoRo/Player/God mode")));
        Click(0.15f, 0.067f);
        Assert.Contains("Health restored.", Text);
        Click(0.15f, -0.173f);
        Assert.Contains("No verified fall-only hook [-0.520]", Text);
        Click(-0.405f, 0.158f);
        Click(0.329f, -0.053f);
        Assert.Equal("Damage multiplier = 1.25", Describe(Find("RalvoRo/Weapons/Damage multiplier")));
        // Each click here lowers the multiplier by 0.25, so two clicks take it from 1.25 to 0.75.
        Click(0.136f, -0.053f);
        Click(0.136f, -0.053f);
        Assert.Equal("Damage multiplier = 0.75", Describe(Find("RalvoRo/Weapons/Damage multiplier")));
        Click(0.232f, -0.112f);
        Assert.Equal("Fire rate multiplier = 2", Describe(Find("RalvoRo/Weapons/Fire rate multiplier")));
        Click(0.48f, -0.238f);
        Assert.Contains("2 / 2", Text);
        Assert.Contains("Reset weapon o…", Text);
    }

    [Fact]
    public void NothingIsSelectedWhileThePanelOpens()
    {
        // Right A is pressed straight after the chord with no wait, so God mode must stay OFF.
        Press("left.a", "left.b");
        Point(0.15f, 0.127f);
        Press("right.a");
        Wait(0.2f);
        Assert.Equal("God mode = OFF", Describe(Find("RalvoRo/Player/God mode")));
    }

    [Fact]
    public void TheKeyboardTypesEditsAndSearches()
    {
        Use("Spawning/Search by name or barcode", "BA");
        Open();
        Click(-0.405f, 0.104f);
        Click(0.15f, 0.007f);
        Assert.Contains("BA [-0.189]", Text);
        Click(0.143f, -0.146f);
        Click(0.255f, -0.146f);
        Click(0.093f, -0.084f);
        Click(-0.124f, -0.041f);
        Click(0.372f, -0.041f);
        Click(0.004f, -0.146f);
        Click(0.372f, -0.041f);
        Assert.Contains("BAL L [-0.189]", Text);
        Click(0.143f, -0.146f);
        Click(0.143f, -0.146f);
        Click(0.372f, -0.041f);
        // This key closes the keyboard: the row shows Edit again and the stored search now picks
        // Ball.
        Click(0.404f, -0.146f);
        Assert.Contains("Search by name… [-0.206]  ·  Edit", Text);
        Assert.Equal("Spawn selected · 1/1 · Ball", Find("RalvoRo/Spawning/Spawn selected").ElementName);
        Click(0.15f, 0.007f);
        Click(-0.143f, -0.146f);
        Assert.Contains("Search by name… [-0.206]  ·  Edit", Text);
    }

    [Fact]
    public void TheKeyboardStopsAtFortyEightCharacters()
    {
        Open();
        Click(-0.405f, 0.104f);
        Click(0.15f, 0.007f);
        for (int key = 0; key < 50; key++) Click(0.093f, -0.084f);
        Click(0.404f, -0.146f);
        Assert.Equal(new string('B', 48), Assert.IsType<BoneLib.BoneMenu.StringElement>(Find("RalvoRo/Spawning/Search by name or barcode")).Value);
    }

    [Fact]
    public void PointingHitsOnlyTheRoundedShellFromTheFront()
    {
        Open();
        Point(0.5f, 0.3f);
        Frame();
        Assert.True(Pointed);
        // This point lies just past the corner, so the hit test follows the panel's rounded
        // outline rather than its rectangle.
        Point(0.555f, 0.34f);
        Frame();
        Assert.False(Pointed);
        // With the controller turned to face -z, the pointer no longer hits.
        LocalRig.rightController.transform.rotation = Quaternion.LookRotation(new Vector3(0, 0, -1));
        Frame();
        Assert.False(Pointed);
    }

    [Fact]
    public void PagesStopAtTheFirstAndLast()
    {
        Open();
        Click(-0.405f, 0.104f);
        // The page starts at 1 / 3, so two presses reach 3 / 3 and the third leaves it there.
        for (int press = 0; press < 3; press++) Click(0.48f, -0.238f);
        Assert.Contains("3 / 3", Text);
        Click(0.267f, -0.238f);
        Assert.Contains("2 / 3", Text);
    }

    [Fact]
    public void ThePanelHidesOnASceneChangeAndOpensAgain()
    {
        Open();
        LoadScene();
        Assert.Null(Panel);
        Use("Settings/Toggle VR panel");
        Assert.Equal("Wait for the scene to finish loading before opening the VR panel.", Dialog);
        Wait(0.4f);
        Open();
        Assert.NotNull(Panel);
        // The log line appears once across both openings, so the work of the first opening is not
        // repeated after a scene change.
        Assert.Single(MelonLoader.MelonLogger.Lines, line => line.Contains("first open complete"));
    }
}
