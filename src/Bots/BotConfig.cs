namespace BoplAnimePack.Bots
{
    public enum BotBehaviorMode
    {
        Idle       = 0,
        TrainDummy = 1,
        Walk       = 2,
        Idk        = 3,
    }

    public enum BotAimTargetMode
    {
        Legacy = 0,
        C      = 1,
        Higher = 2,
    }

    public sealed class BotSlotConfig
    {
        public bool Enabled;
        public int  ColorIndex;
        public bool SameTeamAsHuman;
        public BotBehaviorMode     Mode;
        public BotAimTargetMode    AimMode;
        /// <summary>
        /// Only the array reference is readonly; the three entries can still be reassigned.
        /// </summary>
        public readonly int[]      AbilityIndices = new int[] { 1, 2, 3 };
        /// <summary>
        /// Defaults to -1 rather than a valid array position.
        /// </summary>
        public int                SpamSlot   = -1;
    }
}
