/*
 * Instant ability with cooldown 9 that passes the player info to CastRollingRoll on
 * JoJoPack3Manager.EnsureInstance().
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class RollingRollAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)9.0;
        protected override void OnAbilityCast(PlayerInfo info) => JoJoPack3Manager.EnsureInstance().CastRollingRoll(info);
    }
}
