// Stand-in for the Fusion multiplayer mod: only whether the player is in a server.
namespace LabFusion.Network;

public static class NetworkInfo
{
    public static bool HasServer { get; set; }
}
