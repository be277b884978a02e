/*
 * The cast does nothing and the cooldown is only 0.35; Init just makes sure AbilityPack5Manager
 * exists after the base setup.
 */
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class ReturnByDeathAbility : CustomInstantAbility
    {
        protected override Fix GetCustomCooldown() => (Fix)0.35;
        protected override void OnAbilityCast(PlayerInfo info)
        {
        }

        public override void Init() { base.Init(); AbilityPack5Manager.EnsureInstance(); }
    }
}
