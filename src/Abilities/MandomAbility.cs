/*
 * Instant ability with cooldown 18 that passes the player info to CastMandom on
 * MandomReworkManager.EnsureInstance().
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class MandomAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)18.0;
        protected override void OnAbilityCast(PlayerInfo info) => MandomReworkManager.EnsureInstance().CastMandom(info);
    }
}
