/*
 * Declares the mod's tunable values as float MelonPreferences entries in one category and wraps
 * each in a Setting that keeps reads and writes finite, in range and on its step. Toggles are
 * stored the same way, as 0 or 1, and count as on once the value reaches 1. Every Setting is also
 * kept in a list, so Defaults can reset them all at once. Save and Load act on all
 * MelonPreferences, not only this category.
 */
using MelonLoader;

namespace RalvoRo.Core;

internal sealed class HubSettings
{
    /// <summary>
    /// Serves both as the toggle maximum and as the On threshold.
    /// </summary>
    const float Enabled = 1;

    readonly MelonPreferences_Category category =
        MelonPreferences.CreateCategory("RalvoRo", "RalvoRo");
    readonly List<Setting> entries = new();

    internal Setting God, Reserve, Magazine, Recoil, Freeze, Jump, Speed, Flight, FlySpeed, Noclip, Teleport,
        Gravity, TimeScale, Damage, FireRate, Reload;
    internal Setting SpawnDistance, SpawnCount, SpawnYaw, SpawnFloor, ObjectScale, ObjectYaw;

    internal HubSettings()
    {
        God = Toggle("GodMode");
        Reserve = Toggle("InfiniteReserve");
        Magazine = Toggle("InfiniteMagazine");
        Recoil = Toggle("NoRecoil");
        Freeze = Toggle("FreezePlayer");
        // Number takes key, default, minimum, maximum and step: jump ranges from 1 to 4 in quarter
        // steps, with default 1.
        Jump = Number("JumpMultiplier", 1, 1f, 4, 0.25f);
        Speed = Number("SpeedMultiplier", 1, 0.5f, 3, 0.25f);
        Flight = Toggle("Flight");
        FlySpeed = Number("FlightSpeed", 4, 1f, 12, 0.5f);
        Noclip = Toggle("Noclip");
        Teleport = Number("TeleportDistance", 5, 1f, 25, 1f);
        Gravity = Number("GravityMultiplier", 1, 0.25f, 2, 0.25f);
        TimeScale = Number("TimeScale", 1, 0.25f, 1.5f, 0.25f);
        Damage = Number("DamageMultiplier", 1, 0.25f, 4, 0.25f);
        FireRate = Number("FireRateMultiplier", 1, 1f, 3, 0.25f);
        Reload = Toggle("AutoRefill");
        SpawnDistance = Number("SpawnDistance", 2, 1f, 10, 0.5f);
        SpawnCount = Number("SpawnCount", 1, 1f, 5, 1f);
        // Steps of 15 from -180 give 25 yaw positions, both ends included.
        SpawnYaw = Number("SpawnYaw", 0, -180f, 180, 15f);
        SpawnFloor = Toggle("PlaceOnSurface");
        ObjectScale = Number("ObjectScale", 1, 0.5f, 2, 0.25f);
        ObjectYaw = Number("ObjectYaw", 0, -180f, 180, 15f);
    }

    /// <summary>
    /// A toggle is a 0-to-1 number with step 1 and default off, so any stored value snaps to 0 or
    /// 1.
    /// </summary>
    Setting Toggle(string key) => Number(key, 0, 0, Enabled, Enabled, true);

    Setting Number(string key, float initial, float min, float max, float step, bool toggle = false)
    {
        // The entry stores initial as its default; the Setting keeps its own copy for Reset.
        var setting = new Setting(category.CreateEntry(key, initial), initial, min, max, step, toggle);
        entries.Add(setting);
        return setting;
    }

    internal void Save() => MelonPreferences.Save();
    internal void Load() => MelonPreferences.Load();

    internal void Defaults()
    {
        foreach (var setting in entries) setting.Reset();
    }

    /// <summary>A stored value kept finite and snapped to its range and step.</summary>
    internal sealed class Setting(
        MelonPreferences_Entry<float> entry, float initial,
        float min, float max, float step, bool toggle)
    {
        readonly MelonPreferences_Entry<float> _entry = entry;
        readonly float _initial = initial;
        readonly float _min = min;
        readonly float _max = max;
        readonly float _step = step;
        readonly bool _toggle = toggle;

        internal float Minimum => _min;
        internal float Maximum => _max;
        internal float Step => _step;
        internal bool Toggle => _toggle;
        /// <summary>
        /// Compares the normalized value, so a stored 0.6 on a toggle rounds to 1 and counts as on.
        /// </summary>
        internal bool On => Value >= Enabled;

        internal float Value
        {
            // Normalizes on read too, so a stored value outside the range never reaches callers.
            get => Normalize(_entry.Value);
            set => _entry.Value = Normalize(value);
        }

        float Normalize(float value)
        {
            // NaN or infinity falls back to the default. Otherwise the value is clamped, snapped
            // to the nearest step counted from the minimum, with halfway cases going to the even
            // step, and clamped again in case the snap lands past the maximum. Speed 2.1 in 0.5..3
            // with step 0.25 gives 0.5 + round(6.4) * 0.25 = 2.0.
            if (!float.IsFinite(value)) return _initial;
            var clamped = Math.Clamp(value, _min, _max);
            var stepped = _min + MathF.Round((clamped - _min) / _step) * _step;
            return Math.Clamp(stepped, _min, _max);
        }

        /// <summary>
        /// Writes through Value, so the default is normalized before it reaches the entry.
        /// </summary>
        internal void Reset() => Value = _initial;
    }
}
