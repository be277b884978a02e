/*
 * Instant ability with cooldown 15.5 that sends the player info to
 * AnimePackManager.Instance.CastFuga.
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class FugaAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)15.5;
        protected override void OnAbilityCast(PlayerInfo info) => AnimePackManager.Instance.CastFuga(info);
    }
}
