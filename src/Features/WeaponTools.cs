/*
 * Adjusts held guns through Harmony patches and per-frame work. Bind turns game members into
 * reader, writer and action delegates, patches ammo removal, cartridge pull, Fire and rigidbody
 * force calls, and sets the Can flags from the parts that resolved. Update caches the gun in each
 * hand, applies or restores fire-rate multipliers and throttles empty-magazine refills. The static
 * patch methods reach the instance through the active field, so Bind must run first, and each
 * patch checks gameplayAllowed and the local hands. Damage and recoil changes last only for one
 * Fire call, and the finalizer undoes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalvoRo.Core;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace RalvoRo.Features
{
	internal sealed class WeaponTools
	{
		private readonly PlayerTools player;
		private readonly HubSettings settings;
		private readonly Func<bool> gameplayAllowed;
		/// <summary>
		/// Last instance passed to Bind; the static patch methods read settings and delegates
		/// through it and do nothing while it is null.
		/// </summary>
		private static WeaponTools active;
		/// <summary>
		/// Per-thread root transform whose rigidbodies get their AddForceAtPosition force zeroed;
		/// it is set only between BeginFire and EndFire.
		/// </summary>
		[ThreadStatic] private static Transform recoilScope;

		private Func<GameObject, object> gunChild;
		private Func<GameObject, object> gunParent;
		private Func<object, object> inventoryInstance;
		private Func<object, object> magState;
		private Func<object, object> cartridge;
		private Func<object, object> projectile;
		private Func<object, int> ammo;
		private Func<object, int> gunAmmo;
		private Func<object, float> damage;
		private Func<object, float> roundsPerMinute;
		private Func<object, float> roundsPerSecond;
		private Func<object, float> fireDuration;
		private Action<object, float> setDamage;
		private Action<object, float> setRoundsPerMinute;
		private Action<object, float> setRoundsPerSecond;
		private Action<object, float> setFireDuration;
		private Action<object> refill;

		private GameObject leftObject, rightObject;
		private Component leftGun, rightGun;
		/// <summary>
		/// For each gun, the game rate seen before the first change and the rate written over it,
		/// so a restore can tell whether the game changed the values since.
		/// </summary>
		private readonly Dictionary<Component, (FireRate Game, FireRate Modified)> modifiedRates;
		/// <summary>
		/// Scratch list reused by Update so entries are not removed from modifiedRates while its
		/// keys are enumerated.
		/// </summary>
		private readonly List<Component> release;
		private float nextRefill;

		public WeaponTools(HubSettings initialSettings, PlayerTools player, Func<bool> canModifyGameplay)
		{
			settings = initialSettings;
			this.player = player;
			gameplayAllowed = canModifyGameplay;
			modifiedRates = new Dictionary<Component, (FireRate, FireRate)>();
			release = new List<Component>(2);
		}

		internal bool CanReserve
		{
			get;
			private set;
		}

		internal bool CanMagazine
		{
			get;
			private set;
		}

		// Late AddForceAtPosition filtering can make no-recoil work.
		internal bool CanRecoil
		{
			get;
			private set;
		}

		// Projectile damage is global, so attribution and restoration are required.
		internal bool CanDamage
		{
			get;
			private set;
		}

		/// <summary>
		/// Fire-rate changes need all three readers and writers because the three values are always
		/// read and written together.
		/// </summary>
		internal bool CanRapid => gunChild != null && roundsPerMinute != null && roundsPerSecond != null
			&& fireDuration != null && setRoundsPerMinute != null && setRoundsPerSecond != null && setFireDuration != null;

		internal bool CanReload => CanMagazine && ammo != null;

		internal bool CanInspect => gunChild != null;

		internal void Bind(Harmony harmony) // Patch exact game members directly.
		{
			active = this;
			var gun = GameApi.Marrow("Gun");
			var inventory = GameApi.Marrow("AmmoInventory");
			var cartridgeType = GameApi.Marrow("Data.CartridgeData");
			var magType = GameApi.MemberType(gun, "_magState");
			var projectileType = GameApi.MemberType(cartridgeType, "projectile");

			gunChild = GameApi.ComponentLookup(gun, false);
			gunParent = GameApi.ComponentLookup(gun, true);
			inventoryInstance = GameApi.Read<object>(inventory, "Instance");
			magState = GameApi.Read<object>(gun, "_magState");
			refill = GameApi.Action(GameApi.Method(magType, "Refill"));
			ammo = GameApi.Read<int>(magType, "AmmoCount");
			gunAmmo = GameApi.Call<int>(GameApi.Method(gun, "AmmoCount"));
			// Uses the chambered cartridge field and falls back to the default one only when the
			// first cannot be resolved.
			cartridge = GameApi.Read<object>(gun, "chamberedCartridge") ?? GameApi.Read<object>(gun, "defaultCartridge");
			projectile = GameApi.Read<object>(cartridgeType, "projectile");
			damage = GameApi.Read<float>(projectileType, "damageMultiplier");
			setDamage = GameApi.Write<float>(projectileType, "damageMultiplier");
			roundsPerMinute = GameApi.Read<float>(gun, "roundsPerMinute");
			roundsPerSecond = GameApi.Read<float>(gun, "roundsPerSecond");
			fireDuration = GameApi.Read<float>(gun, "fireDuration");
			setRoundsPerMinute = GameApi.Write<float>(gun, "roundsPerMinute");
			setRoundsPerSecond = GameApi.Write<float>(gun, "roundsPerSecond");
			setFireDuration = GameApi.Write<float>(gun, "fireDuration");
			// The reserve patch needs the cartridge type to pick the RemoveCartridge overload and
			// the inventory Instance to match the patched object.
			if (cartridgeType != null && inventoryInstance != null)
				CanReserve = Hook(harmony, GameApi.Method(inventory, "RemoveCartridge", cartridgeType, typeof(int)), nameof(KeepReserve));

			// Without a gun component lookup no held gun can be found, so none of the gun patches
			// are installed.
			if (gunChild == null) return;
			if (refill != null && magState != null)
				CanMagazine = Hook(harmony, GameApi.Unique(gun, "PullCartridge"), null, nameof(RefillAfterPull));
			// Damage and recoil both rely on BeginFire and EndFire bracketing each Fire call, so
			// they are enabled only when that patch is installed.
			if (Hook(harmony, GameApi.Method(gun, "Fire"), nameof(BeginFire), null, nameof(EndFire)))
			{
				CanDamage = cartridge != null && projectile != null && damage != null && setDamage != null;
				CanRecoil = Hook(harmony, GameApi.Method(typeof(Rigidbody), "AddForceAtPosition",
					typeof(Vector3), typeof(Vector3), typeof(ForceMode)), nameof(FilterRecoil));
			}
		}

		/// <summary>
		/// Patches target with the named static methods of this class and reports success; a null
		/// target or a throwing Patch gives false and a warning, so the matching Can flag stays
		/// off.
		/// </summary>
		private static bool Hook(Harmony harmony, System.Reflection.MethodInfo target, string prefix = null, string postfix = null,
			string finalizer = null)
		{
			if (target == null) return false;
			try
			{
				harmony.Patch(target, Patch(prefix), Patch(postfix), null, Patch(finalizer));
				return true;
			}
			catch (Exception ex)
			{
				MelonLogger.Warning($"Dalvonex: hook {target.Name} unavailable: {ex.Message}");
				return false;
			}
		}

		private static HarmonyMethod Patch(string name)
		{
			return name == null ? null : new HarmonyMethod(typeof(WeaponTools), name);
		}

		internal void Update()
		{
			if (gunChild == null) return;
			CacheHeld(player.HeldLeft, ref leftObject, ref leftGun);
			CacheHeld(player.HeldRight, ref rightObject, ref rightGun);
			if (CanRapid)
			{
				// A multiplier of exactly 1 restores every tracked gun; otherwise guns that were
				// destroyed or left both hands are restored first, and a gun held in both hands is
				// changed once.
				if (settings.FireRate.Value == 1f) RestoreRates();
				else
				{
					release.Clear();
					foreach (var gun in modifiedRates.Keys)
						if (!gun || (gun != leftGun && gun != rightGun)) release.Add(gun);
					foreach (var gun in release) RestoreRate(gun);
					ApplyRate(leftGun);
					if (rightGun != leftGun) ApplyRate(rightGun);
				}
			}
			// Refills only empty magazines here, and unscaled time keeps the 0.2 second throttle
			// working while the time scale is changed.
			if (CanReload && settings.Reload.On && Time.unscaledTime >= nextRefill)
			{
				nextRefill = Time.unscaledTime + 0.2f; // refill checks are throttled, not run every frame.
				TryRefill(leftGun, true);
				if (rightGun != leftGun) TryRefill(rightGun, true);
			}
		}

		private void CacheHeld(GameObject held, ref GameObject saved, ref Component gun)
		{
			// Skips the lookup while the hand object is unchanged, except for an empty hand that
			// still has a gun cached, which is cleared; the parent lookup is tried before the
			// child one.
			if (held == saved && (held != null || gun == null)) return;
			saved = held;
			gun = held != null
				? (gunParent?.Invoke(held) ?? gunChild?.Invoke(held)) as Component
				: null;
		}

		private bool LocalGun(object instance)
		{
			// The Unity null check rejects destroyed components before they are matched against
			// either cached hand gun.
			return instance is Component gun && gun != null && (gun == leftGun || gun == rightGun);
		}

		/// <summary>
		/// Harmony prefix: returning false skips RemoveCartridge, which happens only when Reserve
		/// is on, gameplay is allowed and the call is on the inventory singleton.
		/// </summary>
		private static bool KeepReserve(object __instance)
		{
			var self = active;
			return self == null || !self.settings.Reserve.On || !self.gameplayAllowed() || !PlayerTools.SameObject(__instance, self.inventoryInstance?.Invoke(null));
		}

		// Reload refills the local magazine after pull only when that feature is chosen.
		private static void RefillAfterPull(object __instance)
		{
			// Magazine refills after every pull whatever ammo is left; Reload refills only when
			// the magazine reads empty.
			var self = active;
			if (self == null || !self.gameplayAllowed() || !self.LocalGun(__instance)) return;
			if (self.settings.Magazine.On) self.TryRefill(__instance, false);
			else if (self.CanReload && self.settings.Reload.On) self.TryRefill(__instance, true);
		}

		/// <summary>
		/// A dead gun or a missing magazine state does nothing; with onlyEmpty the refill needs an
		/// AmmoCount of exactly 0.
		/// </summary>
		private void TryRefill(object gun, bool onlyEmpty)
		{
			if (!GameApi.Alive(gun) || !(magState?.Invoke(gun) is { } mag)) return;
			if ((!onlyEmpty || ammo?.Invoke(mag) == 0)) refill?.Invoke(mag);
		}

		// One fire call can hold many pellets, so multiply and then restore.
		// Redirect recoil only while that same Fire call runs: finalizers must clear
		// the scope on errors and early guard returns too.
		private static void BeginFire(object __instance, out ShotState __state)
		{
			// Saves the outer scope so a nested Fire call gets it back in EndFire, and clears the
			// scope so a non-local gun does not inherit one.
			__state = new ShotState(recoilScope, null, 0);
			recoilScope = null;
			var self = active;
			if (self == null || !self.gameplayAllowed() || !self.LocalGun(__instance)) return;
			if (self.CanRecoil && self.settings.Recoil.On && __instance is Component gun)
			{
				// Forces on the gun's nearest parent rigidbody and everything under it are zeroed,
				// or on the gun's own subtree when it has no rigidbody.
				var body = gun.GetComponentInParent<Rigidbody>();
				recoilScope = body != null ? body.transform : gun.transform;
			}
			// Example: a damageMultiplier of 1.5 with a setting of 2 is written as 3 for this
			// call, and the 1.5 kept in __state goes back in EndFire.
			if (!self.CanDamage || self.settings.Damage.Value == 1f) return;

			var shotCartridge = self.cartridge.Invoke(__instance);
			var shell = GameApi.Alive(shotCartridge) ? self.projectile.Invoke(shotCartridge) : null;
			if (!GameApi.Alive(shell)) return;
			var original = self.damage.Invoke(shell);
			__state.Projectile = shell;
			__state.Damage = original;
			self.setDamage.Invoke(shell, original * self.settings.Damage.Value);
		}

		/// <summary>
		/// Runs after every Fire call, whether or not it threw; returning __exception leaves any
		/// exception unchanged.
		/// </summary>
		private static Exception EndFire(Exception __exception, ShotState __state)
		{
			recoilScope = __state.Previous;
			if (GameApi.Alive(__state.Projectile)) active?.setDamage?.Invoke(__state.Projectile, __state.Damage);
			return __exception;
		}

		private static void FilterRecoil(Rigidbody __instance, ref Vector3 __0)
		{
			// __0 is the force argument; zeroing it lets the call run without pushing the body.
			if (recoilScope != null && __instance != null && __instance.transform.IsChildOf(recoilScope)) __0 = Vector3.zero;
		}

		private void ApplyRate(Component gun)
		{
			if (gun == null) return;
			var game = ReadRate(gun);
			// While the gun still holds the last written rate, the stored game rate stays the
			// baseline; otherwise the game changed it and the current rate becomes the baseline.
			// For example, 600 RPM at a setting of 2 writes 1200, and the next frame sees 1200, so
			// 600 stays the base and the rate is not doubled again.
			var baseline = modifiedRates.TryGetValue(gun, out var tracked) && tracked.Modified == game ? tracked.Game : game;
			// A non-finite or non-positive RPM is left alone, which also keeps the division below
			// from dividing by zero.
			if (!float.IsFinite(baseline.Rpm) || baseline.Rpm <= 0f) return;
			var rpm = baseline.Rpm * settings.FireRate.Value;
			// For 1200 RPM this gives 20 rounds per second and 0.05 seconds between shots.
			var modified = new FireRate(rpm, rpm / 60f, 60f / rpm); // fire rate plus its mandatory delay
			if (game != modified)
			{
				modifiedRates[gun] = (baseline, modified); // never capture our boost as the next baseline.
				WriteRate(gun, modified);
			}
		}

		private FireRate ReadRate(Component gun)
		{
			return new FireRate(roundsPerMinute.Invoke(gun), roundsPerSecond.Invoke(gun), fireDuration.Invoke(gun));
		}

		private void WriteRate(Component gun, FireRate rate)
		{
			setRoundsPerMinute.Invoke(gun, rate.Rpm);
			setRoundsPerSecond.Invoke(gun, rate.RoundsPerSecond);
			setFireDuration.Invoke(gun, rate.Duration);
		}

		private void RestoreRate(Component gun)
		{
			// The entry is removed in every case, but the game values are written back only while
			// the gun is alive and still holds exactly the written rate.
			if (modifiedRates.Remove(gun, out var tracked) && gun && ReadRate(gun) == tracked.Modified)
				WriteRate(gun, tracked.Game);
		}

		private void RestoreRates()
		{
			// Keys are copied before the loop because RestoreRate removes entries.
			if (modifiedRates.Count == 0) return;
			// The native gun instance can already be destroyed; never touch those values.
			foreach (var gun in modifiedRates.Keys.ToArray()) RestoreRate(gun);
		}

		internal string Describe()
		{
			// Prefers the right hand; any reader that did not resolve shows a question mark.
			var gun = rightGun != null ? rightGun : leftGun;
			if (gun == null) return "Hold a compatible weapon to inspect it.";
			return $"{gun.name}: {gunAmmo?.Invoke(gun).ToString() ?? "?"} rounds | {roundsPerMinute?.Invoke(gun).ToString("0") ?? "?"} RPM";
		}

		/// <summary>
		/// Puts fire rates back and forgets the hands and this thread's recoil scope; the next
		/// Update looks the hands up again.
		/// </summary>
		internal void Reset()
		{
			RestoreRates();
			leftGun = rightGun = null;
			leftObject = rightObject = null;
			recoilScope = null;
		}

		/// <summary>
		/// Exact value equality of the three floats is how outside changes to a gun's rate are
		/// detected.
		/// </summary>
		private readonly record struct FireRate(float Rpm, float RoundsPerSecond, float Duration);

		/// <summary>
		/// Carried from BeginFire to EndFire through Harmony's __state; Projectile stays null when
		/// damage was not changed.
		/// </summary>
		private record struct ShotState(Transform Previous, object Projectile, float Damage);
	}
}
