/*
 * Instant ability with cooldown 11 that passes the player and itself to CastHideAndSeek on
 * LordXReworkManager.EnsureInstance().
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class HideAndSeekAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)11.0;
        protected override void OnAbilityCast(PlayerInfo info) => LordXReworkManager.EnsureInstance().CastHideAndSeek(info, this);
    }
}
