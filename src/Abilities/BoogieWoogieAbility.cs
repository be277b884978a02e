/*
 * Instant ability with cooldown 5 that forwards the player and itself to CastBoogieWoogie on
 * AnimePackManager.Instance.
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class BoogieWoogieAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)5.0;
        protected override void OnAbilityCast(PlayerInfo info) => AnimePackManager.Instance.CastBoogieWoogie(info, this);
    }
}
