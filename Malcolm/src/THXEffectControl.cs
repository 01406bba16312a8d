namespace Malcolm
{
    /// <summary>
    /// The THX effects. The five effects are numbered 1 to 5, the form in which the mini view
    /// stores the last chosen one.
    /// </summary>
    public static class THXEffectControl
    {
        public enum THXEffectMode
        {
            THXEffectInactive = 0,
            THXEffectSurround = 1,
            THXEffectCrystalizer = 2,
            THXEffectBass = 3,
            THXEffectSmartVolume = 4,
            THXEffectDialogPlus = 5
        }

        /// <summary>
        /// The name the user sees for an effect.
        /// </summary>
        public static string GetEffectName(THXEffectMode mode)
        {
            switch (mode)
            {
                case THXEffectMode.THXEffectSurround:
                    return "Surround";
                case THXEffectMode.THXEffectCrystalizer:
                    return "Crystalizer";
                case THXEffectMode.THXEffectBass:
                    return "Bass";
                case THXEffectMode.THXEffectSmartVolume:
                    return "Smart Volume";
                case THXEffectMode.THXEffectDialogPlus:
                    return "Dialog Plus";
                default:
                    return "";
            }
        }
    }
}
