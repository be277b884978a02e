/*
 * Instant ability with cooldown 8 that passes the player info to CastStrongHit on
 * AbilityPack4Manager.EnsureInstance().
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class StrongHitAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)8.0;
        protected override void OnAbilityCast(PlayerInfo info) => AbilityPack4Manager.EnsureInstance().CastStrongHit(info);
    }
}
