// Stand-in for CTSoundCore, the outside sound library through which the program reaches the
// sound device. No device can be had here: this class keeps the device's parameter values in
// memory, starting from the values below, and supports the master switch and all five effects.
using System.Collections.Generic;

namespace Malcolm
{
    public class CTSoundCore
    {
        public enum _etContext
        {
            eDialogPlus
        }

        private readonly Dictionary<MalcolmControlID, bool> switches = new Dictionary<MalcolmControlID, bool>
        {
            { MalcolmControlID.THXMasterOnOff, true },
            { MalcolmControlID.THXSurroundEnable, true },
            { MalcolmControlID.THXCrystalEnable, true },
            { MalcolmControlID.THXBassEnable, false },
            { MalcolmControlID.THXSmrtVolEnable, false },
            { MalcolmControlID.THXDlgPlusEnable, false }
        };

        private readonly Dictionary<MalcolmControlID, int> levels = new Dictionary<MalcolmControlID, int>
        {
            { MalcolmControlID.THXSurroundValue, 50 },
            { MalcolmControlID.THXCrystalValue, 50 },
            { MalcolmControlID.THXBassValue, 50 },
            { MalcolmControlID.THXSmrtVolValue, 50 },
            { MalcolmControlID.THXSmrtVolMode, 0 },
            { MalcolmControlID.THXDlgPlusValue, 50 }
        };

        public bool IsSupported(MalcolmControlID AID)
        {
            return switches.ContainsKey(AID) || levels.ContainsKey(AID);
        }

        public bool GetSwitch(MalcolmControlID AID)
        {
            bool value;
            switches.TryGetValue(AID, out value);
            return value;
        }

        public bool SetSwitch(MalcolmControlID AID, bool value)
        {
            if (!switches.ContainsKey(AID))
                return false;

            switches[AID] = value;
            return true;
        }

        public int GetLevel(MalcolmControlID AID)
        {
            int value;
            levels.TryGetValue(AID, out value);
            return value;
        }

        public bool SetLevel(MalcolmControlID AID, int value)
        {
            if (!levels.ContainsKey(AID))
                return false;

            levels[AID] = value;
            return true;
        }
    }
}
