/*
 * Instant ability with cooldown 12 that passes the player info to CastTuskAct4 on
 * AbilityPack5Manager.EnsureInstance().
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class TuskAct4Ability : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)12.0;
        protected override void OnAbilityCast(PlayerInfo info) => AbilityPack5Manager.EnsureInstance().CastTuskAct4(info);
    }
}
