/*
 * Instant ability with cooldown 20 that forwards the player and itself to CastZaWarudo on
 * AnimePackManager.Instance.
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class ZaWarudoAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)20.0;
        protected override void OnAbilityCast(PlayerInfo info) => AnimePackManager.Instance.CastZaWarudo(info, this);
    }
}
