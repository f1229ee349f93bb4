using BoneLib.BoneMenu;
using MelonLoader;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalvoRo.Tests;

/// <summary>Each test starts the game afresh with default settings and RalvoRo loaded through the loader.</summary>
public abstract class GameTest : IDisposable
{
    protected GameTest()
    {
        MelonUtils.UserDataDirectory = Path.Combine(Path.GetTempPath(), "RalvoRo.Tests", "UserData");
        if (Directory.Exists(MelonUtils.UserDataDirectory)) Directory.Delete(MelonUtils.UserDataDirectory, true);
        Game.Game.Start("RalvoRo");
        Game.Game.Wait(0.4f);
    }

    public void Dispose() => Game.Game.Quit();

    protected static string Use(string path, string value = null) => Game.Game.Use("RalvoRo/" + path, value);

    /// <summary>Presses a row and then the page's Status, whose dialog shows the row's answer.</summary>
    protected static string Answer(string path)
    {
        Use(path);
        Game.Game.Frame();
        Use(path[..path.IndexOf('/')] + "/Status");
        return BoneLib.BoneMenu.Menu.Dialog?.Message.Split('\n')[0];
    }

    protected static string Dialog => BoneLib.BoneMenu.Menu.Dialog?.Message;
}
