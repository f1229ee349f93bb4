using RalvoRo.Core;
using RalvoRo.Features;

[assembly: MelonLoader.MelonInfo(typeof(RalvoRo.Main), "RalvoRo", RalvoRo.Main.Version, "Dalvonex")]

namespace RalvoRo;

public sealed class Main : MelonLoader.MelonMod
{
	internal const string Version = "0.2.3";
	private HubRuntime? runtime;

	public override void OnInitializeMelon()
	{
		// The runtime is created only on Android; elsewhere it stays null, so every callback below
		// does nothing.
		if (MelonLoader.MelonUtils.CurrentPlatform != MelonLoader.MelonPlatformAttribute.CompatiblePlatforms.ANDROID) return;
		runtime = new HubRuntime(LoggerInstance, HarmonyInstance);
		runtime.Initialize();
	}

	public override void OnUpdate() => runtime?.Update();
	public override void OnFixedUpdate() => runtime?.FixedUpdate();
	public override void OnSceneWasLoaded(int buildIndex, string sceneName) => runtime?.ChangeScene();
	public override void OnDeinitializeMelon() => runtime?.Dispose();
}
