/*
 * Instant ability with cooldown 16 that passes the player info to CastD4C on
 * JoJoPack3Manager.EnsureInstance().
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class D4CAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)16.0;
        protected override void OnAbilityCast(PlayerInfo info) => JoJoPack3Manager.EnsureInstance().CastD4C(info);
    }
}
