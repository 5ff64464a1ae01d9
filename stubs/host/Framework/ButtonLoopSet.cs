// Stand-in for the framework core's button state per update loop (ButtonLoopSet): a value
// set is written to every loop's data; each loop keeps whether the button was down this frame.
namespace Rewired {
    public class ButtonLoopSet : UpdateLoopDataSet<ButtonLoopSet.ButtonData> {

        public class ButtonData {
            public bool[] effectiveValue;
            public bool[] wasTrueThisFrame;
            public double[] timestamp;

            public ButtonData(int count) {
                effectiveValue = new bool[count];
                wasTrueThisFrame = new bool[count];
                timestamp = new double[count];
            }

            public void ClearWasTrueThisFrame() {
                for (int i = 0; i < wasTrueThisFrame.Length; i++) wasTrueThisFrame[i] = effectiveValue[i];
            }
        }

        public readonly int buttonCount;

        public ButtonLoopSet(Rewired.Config.UpdateLoopSetting setting, int count) : base(setting, () => new ButtonData(count)) { buttonCount = count; }

        // takes over another set's values (the plug-in copies a device's state into its new reader)
        public void Import(ButtonLoopSet other) {
            foreach (System.Collections.Generic.KeyValuePair<UpdateLoopType, ButtonData> kv in other.sets) {
                ButtonData d;
                if (!sets.TryGetValue(kv.Key, out d)) continue;
                System.Array.Copy(kv.Value.effectiveValue, d.effectiveValue, System.Math.Min(d.effectiveValue.Length, kv.Value.effectiveValue.Length));
                System.Array.Copy(kv.Value.wasTrueThisFrame, d.wasTrueThisFrame, System.Math.Min(d.wasTrueThisFrame.Length, kv.Value.wasTrueThisFrame.Length));
            }
        }

        public void SetValue(int index, bool value, double timestamp) {
            foreach (ButtonData d in sets.Values) {
                d.effectiveValue[index] = value;
                if (value) d.wasTrueThisFrame[index] = true;
                d.timestamp[index] = timestamp;
            }
        }
    }
}
