/*
 * Instant ability with cooldown 6.5 that passes the player and itself to CastParry on
 * AbilityPack7Manager, the manager the killPlayer patch asks through TryInterceptDeathForParry.
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class ParryAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)6.5;
        protected override void OnAbilityCast(PlayerInfo info)
        {
            AbilityPack7Manager.EnsureInstance().CastParry(info, this);
        }
    }
}
