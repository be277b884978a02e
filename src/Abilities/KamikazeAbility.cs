/*
 * Instant ability with cooldown 10 that sends the player info to
 * AnimePackManager.Instance.CastKamikaze.
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class KamikazeAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)10.0;
        protected override void OnAbilityCast(PlayerInfo info) => AnimePackManager.Instance.CastKamikaze(info);
    }
}
