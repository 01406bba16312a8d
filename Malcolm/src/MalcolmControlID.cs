namespace Malcolm
{
    /// <summary>
    /// The sound device's parameters that the program reads and writes through MalcolmControl.
    /// </summary>
    public enum MalcolmControlID
    {
        THXMasterOnOff,
        THXSurroundEnable,
        THXSurroundValue,
        THXCrystalEnable,
        THXCrystalValue,
        THXBassEnable,
        THXBassValue,
        THXDlgPlusEnable,
        THXDlgPlusValue,
        THXSmrtVolEnable,
        THXSmrtVolValue,
        THXSmrtVolMode
    }
}
