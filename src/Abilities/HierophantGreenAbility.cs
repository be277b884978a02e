/*
 * Instant ability with a short cooldown of 4.8 that passes the player and itself to
 * CastHierophantGreen on AbilityPack7Manager.EnsureInstance().
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class HierophantGreenAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)4.8;
        protected override void OnAbilityCast(PlayerInfo info)
        {
            AbilityPack7Manager.EnsureInstance().CastHierophantGreen(info, this);
        }
    }
}
