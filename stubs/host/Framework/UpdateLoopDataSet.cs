// Stand-in for the framework core's per-update-loop data holder (Rewired.UpdateLoopDataSet<T>): one
// data object per update loop, Current = the one of the loop set last.
using System.Collections.Generic;

namespace Rewired {
    public abstract class UpdateLoopDataSet<T> {
        protected readonly Dictionary<UpdateLoopType, T> sets = new Dictionary<UpdateLoopType, T>();
        UpdateLoopType current;

        protected UpdateLoopDataSet(Rewired.Config.UpdateLoopSetting setting, System.Func<T> create) {
            if ((setting & Rewired.Config.UpdateLoopSetting.Update) != 0 || setting == Rewired.Config.UpdateLoopSetting.None) sets[UpdateLoopType.Update] = create();
            if ((setting & Rewired.Config.UpdateLoopSetting.FixedUpdate) != 0) sets[UpdateLoopType.FixedUpdate] = create();
            if ((setting & Rewired.Config.UpdateLoopSetting.OnGUI) != 0) sets[UpdateLoopType.OnGUI] = create();
            foreach (UpdateLoopType t in sets.Keys) { current = t; break; }
        }

        public T Current { get { return sets[current]; } }

        public void SetUpdateLoop(UpdateLoopType updateLoop) {
            if (sets.ContainsKey(updateLoop)) current = updateLoop;
        }
    }
}
