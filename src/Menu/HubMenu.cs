using RalvoRo.Core;
using RalvoRo.Features;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace RalvoRo.Menu;

/// <summary>
/// Describes the hub's sections once, then mirrors them into BoneMenu pages whose elements are
/// refreshed whenever Revision changes.
/// </summary>
internal sealed class HubMenu
{
	private readonly Func<bool> canAct;
	private readonly Func<string> currentRuntimeStatus;
	/// <summary>
	/// One refresh closure per bound element; rebuilt on every attach and cleared on detach.
	/// </summary>
	private readonly List<Action> syncBone = [];
	private Page? root;
	/// <summary>
	/// Starts at -1 while Revision starts at 0, so the first sync after construction always runs.
	/// </summary>
	private int boneRevision = -1;

	internal HubMenu(
		HubSettings settings, PlayerTools player, WeaponTools weapons, SpawnTools spawn, Func<bool> canAct, Func<string> currentRuntimeStatus,
		Func<string> panel, Func<string> resetPlayer, Func<string> resetWorld)
	{
		this.canAct = canAct;
		this.currentRuntimeStatus = currentRuntimeStatus;
		// Not a gameplay row, so searching works even while canAct is false.
		var searchRow = new HubRow("Search by name or barcode", Value: () => spawn.Query, Available: () => spawn.CanBrowse, Gameplay: false,
			Search: value => SetStatus(spawn.Search(value)));
		var spawnRow = Do("Spawn selected", spawn.SpawnSelected, () => spawn.CanSpawn, value: () => spawn.SelectedCrate);
		// These rows are shared by several sections; each page creates its own element for the
		// same row.
		var previousResult = Do("Previous result", () => spawn.Browse(-1), null, false);
		var nextResult = Do("Next result", () => spawn.Browse(1), null, false);
		var refreshRow = Do("Refresh warehouse", spawn.Refresh, () => spawn.CanBrowse, false, () => spawn.Progress);
		var previousTarget = Do("Previous tracked object", () => spawn.SelectTracked(-1), null, false);
		var nextTarget = Do("Next tracked object", () => spawn.SelectTracked(1), null, false, () => spawn.SelectedObject);
		// Always unavailable and has no setting, action or search, so it never gets a menu
		// element; its Value is the text Activate shows.
		var noFall = new HubRow("No fall damage", Value: () => "No verified fall-only hook", Available: () => false);

		// Some settings appear in more than one section. Every element bound to a setting is
		// refreshed from that one setting, so the pages stay consistent.
		Sections =
		[
			new Section("Player", "Health, locomotion and local rig overrides", [
				Option("God mode", settings.God, () => player.CanGod),
				Do("Restore health", player.Heal, () => player.CanHeal),
				Option("Infinite reserve ammo", settings.Reserve, () => weapons.CanReserve),
				Option("Infinite magazine", settings.Magazine, () => weapons.CanMagazine),
				Option("No recoil", settings.Recoil, () => weapons.CanRecoil),
				noFall, Option("Jump multiplier", settings.Jump, () => player.CanJump),
				Option("Speed multiplier", settings.Speed, () => player.CanSpeed),
				Option("Freeze player", settings.Freeze)
			]),
			new Section("Weapons", "Tools for compatible weapons held by the local player", [
				Option("Infinite reserve ammo", settings.Reserve, () => weapons.CanReserve),
				Option("Infinite magazine", settings.Magazine, () => weapons.CanMagazine),
				Option("No recoil", settings.Recoil, () => weapons.CanRecoil),
				Option("Damage multiplier", settings.Damage, () => weapons.CanDamage),
				Option("Fire rate multiplier", settings.FireRate, () => weapons.CanRapid),
				Option("Refill empty magazine", settings.Reload, () => weapons.CanReload),
				Do("Inspect held weapon", weapons.Describe, () => weapons.CanInspect),
				Do("Reset weapon overrides", () => { settings.Reserve.Reset(); settings.Magazine.Reset(); settings.Recoil.Reset();
					settings.Damage.Reset(); settings.FireRate.Reset(); settings.Reload.Reset(); weapons.Reset(); return "Weapon overrides restored."; })
			]),
			new Section("Spawning", "Browse real crates from the active Asset Warehouse", [
				Do("Next crate category", () => spawn.SetCategory((SpawnTools.Kind)(((int)spawn.Category + 1) % Enum.GetValues<SpawnTools.Kind>().Length)), () => spawn.CanBrowse, false, () => spawn.Category.ToString()),
				refreshRow, searchRow, previousResult, nextResult, spawnRow,
				Option("Distance (m)", settings.SpawnDistance), Option("Quantity", settings.SpawnCount), Option("Yaw (degrees)", settings.SpawnYaw),
				Option("Place on surface", settings.SpawnFloor), previousTarget, nextTarget,
				Do("Remove selected", () => spawn.RemoveSelected(false)), Do("Clear tracked spawns", () => spawn.Cleanup(false))
			]),
			new Section("Movement", "Left stick moves in flight; right stick lifts or lowers", [
				Option("Flight", settings.Flight, () => player.CanFly), Option("Flight speed (m/s)", settings.FlySpeed, () => player.CanFly),
				Option("Noclip", settings.Noclip, () => player.CanFly), Do("Teleport to aim", player.Teleport, () => player.CanTeleport),
				Option("Teleport range (m)", settings.Teleport, () => player.CanTeleport), Option("Speed multiplier", settings.Speed, () => player.CanSpeed),
				Option("Jump multiplier", settings.Jump, () => player.CanJump), Option("Gravity multiplier", settings.Gravity)
			]),
			new Section("World", "Reversible scene and tracked prop controls", [
				Option("Gravity multiplier", settings.Gravity), Option("Time scale", settings.TimeScale), previousTarget, nextTarget,
				Option("Object scale", settings.ObjectScale), Option("Object yaw", settings.ObjectYaw),
				Do("Apply scale and rotation", () => spawn.Manipulate()), Do("Move selected to aim", () => spawn.Manipulate(true)),
				Do("Restore selected transform", spawn.ResetSelected), Do("Freeze tracked NPCs", () => spawn.FreezeNpc(true, true)),
				Do("Unfreeze tracked NPCs", () => spawn.FreezeNpc(false, true)), Do("Remove tracked NPCs", () => spawn.Cleanup(true)),
				Do("Clear tracked spawns", () => spawn.Cleanup(false)), Do("Reset world overrides", resetWorld)
			]),
			new Section("NPCs", "Browse tagged NPC crates; manage this hub's spawns", [
				Do("Browse NPC crates", () => spawn.SetCategory(SpawnTools.Kind.NPCs), () => spawn.CanBrowse, false, () => spawn.SelectedCrate),
				searchRow, previousResult, nextResult,
				Do("Spawn selected NPC", () => spawn.Category == SpawnTools.Kind.NPCs ? spawn.SpawnSelected() : "Choose Browse NPC crates first.",
					() => spawn.CanSpawn, value: () => spawn.Category == SpawnTools.Kind.NPCs ? spawn.SelectedCrate : "Select NPC crates"),
				Do("Select next spawned NPC", spawn.SelectNpc, gameplay: false, value: () => spawn.SelectedObject),
				Do("Freeze selected", () => spawn.FreezeNpc(true)), Do("Unfreeze selected", () => spawn.FreezeNpc(false)),
				Do("Inspect selected", spawn.DescribeNpc), Do("Remove selected", () => spawn.RemoveSelected(true)),
				Do("Remove tracked NPCs", () => spawn.Cleanup(true))
			]),
			new Section("Utilities", "Cleanup, recovery and compatibility information", [
				Do("Clear tracked spawns", () => spawn.Cleanup(false)), Do("Reset player overrides", resetPlayer),
				Do("Reset world overrides", resetWorld),
				Do("About RalvoRo", () => $"RalvoRo {Main.Version} · by Dalvonex · Quest / LemonLoader 0.6.5.1 · BoneLib", null, false),
				Do("Controller help", () => "Left X + Y opens/closes. Aim with right hand, press A to select.", null, false)
			]),
			new Section("Settings", "Save changes between Quest play sessions", [
				Do("Save settings", () => { settings.Save(); return "Settings saved."; }, null, false),
				Do("Load saved settings", () => { settings.Load(); return "Saved settings loaded."; }, null, false),
				Do("Restore defaults and save", () => { settings.Defaults(); settings.Save(); return "Default settings restored and saved."; }, null, false),
				Do("Toggle VR panel", panel, () => player.CanInput, false)
			])
		];
	}

	internal Section[] Sections { get; }
	internal int Revision { get; private set; }
	internal string Status { get; private set; } = "X + Y to close · Right A to select";
	internal string RuntimeStatus => currentRuntimeStatus();

	/// <summary>
	/// Rows without Available count as available; only gameplay rows also need canAct.
	/// </summary>
	internal bool Enabled(HubRow row) => (row.Available?.Invoke() ?? true) && (!row.Gameplay || canAct());

	internal void Invalidate() => Revision++;

	internal sealed record Section(string Title, string Description, HubRow[] Rows);

	internal sealed record HubRow(
		string Title, HubSettings.Setting? Setting = null, Func<string>? Invoke = null, Func<string>? Value = null, Func<bool>? Available = null,
		bool Gameplay = true, Action<string>? Search = null);

	private static HubRow Option(string title, HubSettings.Setting setting, Func<bool>? available = null) => new(title, Setting: setting, Available: available);
	/// <summary>
	/// Actions default to gameplay rows, so they are blocked while canAct is false unless they pass
	/// false.
	/// </summary>
	private static HubRow Do(string title, Func<string> invoke, Func<bool>? available = null, bool gameplay = true, Func<string>? value = null) =>
		new(title, Invoke: invoke, Value: value, Available: available, Gameplay: gameplay);

	internal void Activate(HubRow row, float? set = null, string? search = null)
	{
		if (!Enabled(row))
		{
			// An unavailable row reports its own Value text when it has one; a row blocked only by
			// canAct reports the runtime status.
			SetStatus(row.Available?.Invoke() == false ? row.Value?.Invoke() ?? "Not available on this game assembly." : RuntimeStatus);
			return;
		}
		try
		{
			// Option rows have no Invoke, so activating one without a value changes nothing.
			if (row.Setting is { } setting && set.HasValue)
			{
				setting.Value = set.Value;
				SetStatus($"{row.Title}: {Format(setting)}");
			}
			else if (row.Search is { } searchHandler && search is not null)
				searchHandler(search);
			else if (row.Invoke is { } invoke)
				SetStatus(invoke());
		}
		catch (Exception exception)
		{
			// Failures are logged and reported in the status instead of escaping into the menu
			// callback.
			MelonLogger.Warning($"Dalvonex: {row.Title} failed: {exception.GetBaseException().Message}");
			SetStatus($"Could not complete {row.Title}. See Latest.log.");
		}
	}

	private void SetStatus(string text)
	{
		Status = text;
		// Bumping Revision is what makes the next SyncBoneMenu refresh labels and values.
		Invalidate();
	}

	/// <summary>
	/// Numbers keep at most two decimals: 2 shows as "2", 1.25 as "1.25".
	/// </summary>
	internal static string Format(HubSettings.Setting setting) => setting.Toggle ? setting.On ? "ON" : "OFF" : setting.Value.ToString("0.##");

	internal void TryAttach()
	{
		// Builds only once, and only after BoneMenu has a root page; until then, calling again is
		// harmless.
		if (root is not null || Page.Root is null) return;
		root = Page.Root.CreatePage("RalvoRo", Color.white, 0, true);
		foreach (var section in Sections)
		{
			var page = root.CreatePage(section.Title, Color.white, 10, true);
			var status = page.CreateFunction("Status", Color.gray, () => BoneLib.BoneMenu.Menu.DisplayDialog("RalvoRo", Status + "\n" + RuntimeStatus));
			syncBone.Add(() => SetLabel(status, "Status: " + RuntimeStatus));
			foreach (var row in section.Rows)
			{
				// Availability is checked only here, at build time. Rows unavailable now get no
				// element until the menu is detached and attached again.
				if (row.Available?.Invoke() == false && row.Setting is not null) continue;
				if (row.Setting is { Toggle: true } toggle)
				{
					// The bool goes through Activate as 1 or 0, so it gets the same enable check
					// and status as a float.
					var element = page.CreateBool(row.Title, Color.white, toggle.On, value => Activate(row, value ? 1 : 0));
					// Writes only when the value differs, so changes made from the other menu show
					// up here.
					syncBone.Add(() => { if (element.Value != toggle.On) element.Value = toggle.On; });
				}
				else if (row.Setting is { } number)
				{
					var element = page.CreateFloat(row.Title, Color.white, number.Value, number.Step, number.Minimum, number.Maximum, value => Activate(row, value));
					syncBone.Add(() => { if (element.Value != number.Value) element.Value = number.Value; });
				}
				else if (row.Search is not null && (row.Available?.Invoke() ?? true))
				{
					var element = page.CreateString(row.Title, Color.white, row.Value?.Invoke() ?? "", value => Activate(row, search: value));
					syncBone.Add(() => { var value = row.Value?.Invoke() ?? ""; if (element.Value != value) element.Value = value; });
				}
				else if (row.Invoke is not null && (row.Available?.Invoke() ?? true))
				{
					var element = page.CreateFunction(row.Title, Color.white, () =>
					{
						Activate(row);
						// Rows with a Value show their result in the label; the rest show it in a
						// dialog.
						if (row.Value is null) BoneLib.BoneMenu.Menu.DisplayDialog("RalvoRo", Status);
					});
					if (row.Value is not null) syncBone.Add(() => SetLabel(element, $"{row.Title} · {row.Value()}"));
				}
			}
		}
		SyncBoneMenu();
	}

	private static void SetLabel(Element element, string label)
	{
		if (label != element.ElementName) element.ElementName = label;
	}

	internal void SyncBoneMenu()
	{
		// Skipped unless something has invalidated the menu since the last sync.
		if (root is null || boneRevision == Revision) return;
		boneRevision = Revision;
		foreach (var sync in syncBone) sync();
	}

	internal void Detach()
	{
		if (root is not null) Page.Root.RemovePage(root);
		root = null;
		// Lets the next TryAttach sync its new elements even when nothing changed meanwhile.
		boneRevision = -1;
		// Drops closures bound to the removed elements so the next TryAttach starts from an empty
		// list.
		syncBone.Clear();
	}
}
