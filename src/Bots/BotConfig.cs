/*
 * Holds one bot slot's settings: enabled flag, color, team, behavior and aim modes, abilities,
 * spam slot.
 */
namespace BoplAnimePack.Bots
{
    public sealed class BotSlotConfig
    {
        public bool Enabled;
        public int  ColorIndex;
        public bool SameTeamAsHuman;
        public BotBehaviorMode     Mode;
        public BotAimTargetMode    AimMode;
        /// <summary>
        /// Only the reference is readonly, so the three default entries can still be overwritten in
        /// place.
        /// </summary>
        public readonly int[]      AbilityIndices = new int[] { 1, 2, 3 };
        public int                SpamSlot   = -1;
    }
}
