namespace Malcolm
{
    /// <summary>
    /// The effect whose configuration MiniviewTHXPage shows.
    /// </summary>
    public enum MiniviewTHXSetting
    {
        Surround,
        Crystalizer,
        Bass,
        SmartVolume,
        DialogPlus
    }
}
