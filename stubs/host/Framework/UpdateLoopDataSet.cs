// Stand-in for the framework core's per-update-loop data holder (Rewired.UpdateLoopDataSet<T>): one
// data object per enabled update loop, in the order EnumConverter.ToUpdateLoopTypes gives; Current = the
// one of the loop set last.
using System.Collections.Generic;

namespace Rewired {
    public class UpdateLoopDataSet<T> {
        readonly List<UpdateLoopType> loops = new List<UpdateLoopType>();
        readonly T[] items;
        int current;

        public UpdateLoopDataSet(Rewired.Config.UpdateLoopSetting setting) {
            EnumConverter.ToUpdateLoopTypes(setting, loops);
            items = new T[loops.Count];
        }

        public int Count { get { return items.Length; } }
        public T this[int index] { get { return items[index]; } set { items[index] = value; } }
        public T Current { get { return items[current]; } }
        public int fixedUpdateSetIndex { get { return loops.IndexOf(UpdateLoopType.FixedUpdate); } }

        public T Get(UpdateLoopType updateLoop) {
            int i = loops.IndexOf(updateLoop);
            return i >= 0 ? items[i] : default(T);
        }

        public void SetUpdateLoop(UpdateLoopType updateLoop) {
            int i = loops.IndexOf(updateLoop);
            if (i >= 0) current = i;
        }
    }
}
