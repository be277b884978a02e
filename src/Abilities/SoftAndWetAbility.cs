/*
 * Instant ability with cooldown 10 that passes the player and itself to CastSoftAndWet on
 * AbilityPack5Manager.EnsureInstance().
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class SoftAndWetAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)10.0;
        protected override void OnAbilityCast(PlayerInfo info) => AbilityPack5Manager.EnsureInstance().CastSoftAndWet(info, this);
    }
}
