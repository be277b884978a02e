/*
 * Instant ability with cooldown 11 that passes the player info to CastFlamethrower on
 * AbilityPack4Manager.EnsureInstance().
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class FlamethrowerAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)11.0;
        protected override void OnAbilityCast(PlayerInfo info) => AbilityPack4Manager.EnsureInstance().CastFlamethrower(info);
    }
}
