namespace Malcolm
{
    /// <summary>
    /// The pages of the mini view. THX, MicSetting and Profile index the page list of
    /// MiniviewSelectionPage; Unknown is none of them.
    /// </summary>
    public enum MiniviewFeaturesId
    {
        Unknown = -1,
        THX = 0,
        MicSetting = 1,
        Profile = 2
    }
}
