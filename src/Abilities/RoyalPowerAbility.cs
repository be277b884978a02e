/*
 * Instant ability with cooldown 12 that passes the player and itself to CastRoyalPower on
 * AbilityPack6Manager.EnsureInstance().
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class RoyalPowerAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)12.0;
        protected override void OnAbilityCast(PlayerInfo info) => AbilityPack6Manager.EnsureInstance().CastRoyalPower(info, this);
    }
}
