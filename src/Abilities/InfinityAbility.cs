/*
 * Instant ability with cooldown 16 that passes the player info to CastInfinity on
 * JoJoPack3Manager.EnsureInstance().
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class InfinityAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)16.0;
        protected override void OnAbilityCast(PlayerInfo info) => JoJoPack3Manager.EnsureInstance().CastInfinity(info);
    }
}
