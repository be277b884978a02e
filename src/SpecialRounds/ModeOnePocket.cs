using System.Collections.Generic;
using BoplAnimePack.Abilities;
using BoplFixedMath;
using HarmonyLib;

namespace BoplAnimePack.SpecialRounds
{
    /// <summary>
    /// One Pocket: only slot 0 casts, and its ready indicator is the only one shown. The next
    /// pickup index is pinned to 0 every tick, so each pickup replaces that slot.
    /// </summary>
    public sealed class ModeOnePocket : ISpecialRoundMode
    {
        public static ModeOnePocket Instance { get; private set; }
        public SpecialRoundType ModeType => SpecialRoundType.OnePocket;
        public bool IsActive { get; private set; }

        public ModeOnePocket() { Instance = this; }

        public void OnRoundStart(SpecialRoundContext ctx)
        {
            OnCleanup();
            IsActive = true;
        }

        public void OnSimTick(SpecialRoundContext ctx, Fix dt)
        {
            if (!IsActive) return;
            List<SlimeController> alive = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < alive.Count; i++)
            {
                SlimeController sc = alive[i];
                if (sc == null) continue;
                SpecialRoundHelpers.SlimeNextPickupField?.SetValue(sc, 0);
                if (!(SpecialRoundHelpers.SlimeIndicatorsField?.GetValue(sc) is AbilityReadyIndicator[] indicators)) continue;
                for (int slot = 1; slot < indicators.Length; slot++)
                {
                    if (indicators[slot] != null && indicators[slot].gameObject.activeSelf) indicators[slot].gameObject.SetActive(false);
                }
            }
        }

        public void OnRoundEnd(SpecialRoundContext ctx) { }

        public void OnCleanup()
        {
            IsActive = false;
        }
    }

    [HarmonyPatch(typeof(SlimeController), "EnterAbility")]
    internal static class Patch_OnePocket_Slime
    {
        static bool Prefix(int abilityIndex)
        {
            // Returning false skips the cast of every slot but the pocket.
            return ModeOnePocket.Instance == null || !ModeOnePocket.Instance.IsActive || abilityIndex == 0;
        }
    }
}
