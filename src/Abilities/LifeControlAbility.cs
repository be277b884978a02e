/*
 * Instant ability with cooldown 15 that passes the player and itself to CastLifeControl on
 * AnimePackManager.EnsureInstance().
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class LifeControlAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)15.0;
        protected override void OnAbilityCast(PlayerInfo info) => AnimePackManager.EnsureInstance().CastLifeControl(info, this);
    }
}
