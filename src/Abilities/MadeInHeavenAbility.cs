/*
 * Instant ability with cooldown 19 that passes the player info to CastMadeInHeaven on
 * MadeInHeavenManager.EnsureInstance().
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class MadeInHeavenAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)19.0;
        protected override void OnAbilityCast(PlayerInfo info) => MadeInHeavenManager.EnsureInstance().CastMadeInHeaven(info);
    }
}
