// Stand-in for the framework core's enum helpers (EnumConverter): the called members only.
using System.Collections.Generic;

namespace Rewired {
    public static class EnumConverter {
        // the update loops enabled in the setting, in the order Update, FixedUpdate, OnGUI
        public static void ToUpdateLoopTypes(Rewired.Config.UpdateLoopSetting setting, List<UpdateLoopType> result) {
            result.Clear();
            if ((setting & Rewired.Config.UpdateLoopSetting.Update) != 0) result.Add(UpdateLoopType.Update);
            if ((setting & Rewired.Config.UpdateLoopSetting.FixedUpdate) != 0) result.Add(UpdateLoopType.FixedUpdate);
            if ((setting & Rewired.Config.UpdateLoopSetting.OnGUI) != 0) result.Add(UpdateLoopType.OnGUI);
        }
    }
}
