// Stand-in for the framework core's per-update-loop data holder (UpdateLoopDataSet<T>): one
// data object per enabled update loop (in the order Update, FixedUpdate, OnGUI), Current = the one of the
// loop set last. Either filled by a creator, or by index after construction.
using System.Collections.Generic;

namespace Rewired {
    public class UpdateLoopDataSet<T> {
        protected readonly Dictionary<UpdateLoopType, T> sets = new Dictionary<UpdateLoopType, T>();
        readonly List<UpdateLoopType> loops = new List<UpdateLoopType>();
        UpdateLoopType current;

        protected UpdateLoopDataSet(Rewired.Config.UpdateLoopSetting setting, System.Func<T> create) : this(setting) {
            if (loops.Count == 0) loops.Add(UpdateLoopType.Update);
            foreach (UpdateLoopType t in loops) sets[t] = create();
            current = loops[0];
        }

        public UpdateLoopDataSet(Rewired.Config.UpdateLoopSetting setting) {
            EnumConverter.ToUpdateLoopTypes(setting, loops);
            if (loops.Count > 0) current = loops[0];
        }

        public int Count { get { return loops.Count; } }
        public T this[int index] { get { return sets[loops[index]]; } set { sets[loops[index]] = value; } }
        public T Current { get { return sets[current]; } }
        public int fixedUpdateSetIndex { get { return loops.IndexOf(UpdateLoopType.FixedUpdate); } }

        public T Get(UpdateLoopType updateLoop) {
            T value;
            return sets.TryGetValue(updateLoop, out value) ? value : default(T);
        }

        public void SetUpdateLoop(UpdateLoopType updateLoop) {
            if (sets.ContainsKey(updateLoop)) current = updateLoop;
        }
    }
}
