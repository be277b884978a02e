/*
 * Instant ability with cooldown 14 that passes the player and itself to CastMeteorite on
 * MeteoriteReworkManager.EnsureInstance().
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class MeteoriteAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)14.0;
        protected override void OnAbilityCast(PlayerInfo info)
        {
            MeteoriteReworkManager.EnsureInstance().CastMeteorite(info, this);
        }
    }
}
