/*
 * Instant ability with cooldown 26 whose cast passes the player and this ability to CastBlackSun
 * on AbilityPack4Manager.EnsureInstance().
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class BlackSunAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)26.0;
        protected override void OnAbilityCast(PlayerInfo info) => AbilityPack4Manager.EnsureInstance().CastBlackSun(info, this);
    }
}
