/*
 * Instant ability with cooldown 8 that sends only the player info to
 * AnimePackManager.Instance.CastConfusion.
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class ConfusionAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)8.0;
        protected override void OnAbilityCast(PlayerInfo info) => AnimePackManager.Instance.CastConfusion(info);
    }
}
