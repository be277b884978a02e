/*
 * Instant ability with cooldown 18 that passes the player info to CastKingCrimson on
 * JoJoPack2Manager.EnsureInstance().
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class KingCrimsonAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)18.0;
        protected override void OnAbilityCast(PlayerInfo info) => JoJoPack2Manager.EnsureInstance().CastKingCrimson(info);
    }
}
