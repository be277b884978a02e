/*
 * Holds the session-wide switches for special rounds and the per-round state handed to a mode.
 * Mode toggles are bits in EnabledMask, laid out by SpecialRoundCatalog.ModeBit.
 */
namespace BoplAnimePack.SpecialRounds
{
    public sealed class SpecialRoundConfig
    {
        public bool Enabled = true;
        public int ClassicGap = 10;
        public int EnabledMask = SpecialRoundCatalog.AllSpecialModesMask;
        public int MasterSeed = 133742;

        public bool IsModeEnabled(SpecialRoundType type)
        {
            // Classic counts as enabled whatever the mask holds.
            if (type == SpecialRoundType.Classic) return true;
            return (EnabledMask & SpecialRoundCatalog.ModeBit(type)) != 0;
        }

        public void SetModeEnabled(SpecialRoundType type, bool on)
        {
            int bit = SpecialRoundCatalog.ModeBit(type);
            if (bit == 0) return;
            if (on)
            {
                EnabledMask |= bit;
                return;
            }
            EnabledMask &= ~bit;
        }
    }

    public sealed class SpecialRoundContext
    {
        public SpecialRoundType ActiveMode;
        public int RoundInBlock;
        public int TotalRoundsInBlock;
        public int Seed;
        public int PlayerCount;
        /// <summary>
        /// A mutable struct: calls on ctx.Rng advance this field, while a local copy advances only
        /// the copy.
        /// </summary>
        public DeterministicRng Rng;
    }
}
