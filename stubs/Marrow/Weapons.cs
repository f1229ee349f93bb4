// Stand-in for the game's Marrow SDK guns and ammo: a gun fires its chambered round and chambers the
// next from its magazine; the ammo pouch holds the player's spare cartridges.
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    /// <summary>A wrapper made from a pointer reads and writes the native gun.</summary>
    public sealed class Gun : MonoBehaviour
    {
        const float BaseDamage = 30f, Kick = 2f, Impact = 5f;
        MagazineState magazine;
        CartridgeData chambered;
        float rpm = 600, rps = 10, duration = 0.1f, damage;

        public Gun() { }
        public Gun(IntPtr pointer) : base(pointer) { }

        Gun N => Native<Gun>();
        public MagazineState _magState { get => N.magazine; set => N.magazine = value; }
        public CartridgeData chamberedCartridge { get => N.chambered; set => N.chambered = value; }
        public float roundsPerMinute { get => N.rpm; set => N.rpm = value; }
        public float roundsPerSecond { get => N.rps; set => N.rps = value; }
        public float fireDuration { get => N.duration; set => N.duration = value; }
        /// <summary>The damage of the last shot fired.</summary>
        public float lastShotDamage => N.damage;

        public int AmmoCount() => _magState.AmmoCount + (chamberedCartridge is null ? 0 : 1);

        /// <summary>
        /// Fires the chambered round: the shot's damage comes from its projectile, the round pushes a
        /// body it hits, the gun kicks back, and the next round is chambered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire()
        {
            var round = chamberedCartridge;
            if (round is null) return;
            N.damage = BaseDamage * round.projectile.damageMultiplier;
            var body = GetComponentInParent<Rigidbody>();
            var hit = Physics.RaycastAll(transform.position, transform.forward, 100, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                .Where(item => !item.collider.transform.IsChildOf(transform)).OrderBy(item => item.distance).FirstOrDefault();
            if (hit.collider is not null && hit.collider.GetComponentInParent<Rigidbody>() is { } target && target)
                target.AddForceAtPosition(transform.forward * Impact, hit.point, ForceMode.Impulse);
            if (body) body.AddForceAtPosition(transform.forward * -Kick, transform.position, ForceMode.Impulse);
            chamberedCartridge = null;
            PullCartridge();
        }

        /// <summary>Chambers the next round from the magazine, if it has one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PullCartridge()
        {
            if (chamberedCartridge is not null || _magState.AmmoCount == 0) return;
            _magState.AmmoCount--;
            chamberedCartridge = _magState.cartridge;
        }
    }

    public sealed class MagazineState(CartridgeData cartridge, int capacity)
    {
        public CartridgeData cartridge = cartridge;
        public int capacity = capacity;
        public int AmmoCount { get; set; } = capacity;
        public void Refill() => AmmoCount = capacity;
    }

    /// <summary>The player's ammo pouch.</summary>
    public sealed class AmmoInventory
    {
        public static AmmoInventory Instance { get; set; }
        public int cartridges = 60;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveCartridge(CartridgeData cartridge, int count) => cartridges = Math.Max(0, cartridges - count);
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public sealed class CartridgeData
    {
        public ProjectileData projectile = new();
    }

    public sealed class ProjectileData
    {
        public float damageMultiplier = 1f;
    }
}
