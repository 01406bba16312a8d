namespace Malcolm
{
    /// <summary>
    /// The program's link to the sound device, through the CTSoundCore sound library.
    /// </summary>
    public class MalcolmControl
    {
        private CTSoundCore soundCore = new CTSoundCore();

        /// <summary>
        /// Whether the device supports the feature that the parameter belongs to.
        /// </summary>
        public bool IsFeatureSupported(MalcolmControlID AID)
        {
            return soundCore.IsSupported(AID);
        }

        /// <summary>
        /// Reads an on/off parameter, such as the master switch or an effect's enable.
        /// </summary>
        public bool GetParamBool(MalcolmControlID AID)
        {
            return soundCore.GetSwitch(AID);
        }

        /// <summary>
        /// Writes an on/off parameter and returns whether the device took the value.
        /// </summary>
        public bool SetParamBool(MalcolmControlID AID, bool value)
        {
            return soundCore.SetSwitch(AID, value);
        }

        /// <summary>
        /// Reads a level parameter, such as an effect's value.
        /// </summary>
        public int GetParamValue(MalcolmControlID AID)
        {
            return soundCore.GetLevel(AID);
        }

        /// <summary>
        /// Writes a level parameter and returns whether the device took the value.
        /// </summary>
        public bool SetParamValue(MalcolmControlID AID, int value)
        {
            return soundCore.SetLevel(AID, value);
        }
    }
}
