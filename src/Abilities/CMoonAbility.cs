/*
 * Instant ability with cooldown 15 that passes the player and itself to CastCMoon on
 * JoJoPack2Manager.EnsureInstance().
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class CMoonAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)15.0;
        protected override void OnAbilityCast(PlayerInfo info)
        {
            JoJoPack2Manager.EnsureInstance().CastCMoon(info, this);
        }
    }
}
