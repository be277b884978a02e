/*
 * Instant ability with cooldown 7 that passes the player info to CastTheHando on
 * TheHandoReworkManager.EnsureInstance().
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class TheHandoAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)7.0;
        protected override void OnAbilityCast(PlayerInfo info)
        {
            TheHandoReworkManager.EnsureInstance().CastTheHando(info);
        }
    }
}
