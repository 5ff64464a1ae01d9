// Stand-in for the framework core's custom element calculation of a hardware map (Data.Mapping.CustomCalculation):
// collects the source values of one update and combines them. This stand-in's calculation is their sum.
using System.Collections.Generic;
using Rewired.Utils.Classes.Data;

namespace Rewired.Data.Mapping {
    public class CustomCalculation {
        readonly List<float> data = new List<float>();
        TypeWrapper result;

        public TypeWrapper.DataType ResultType { get { return TypeWrapper.DataType.Float; } }
        public TypeWrapper Result { get { return result; } }

        public void AddData(float value) { data.Add(value); }

        public bool Process() {
            float sum = 0f;
            foreach (float v in data) sum += v;
            data.Clear();
            result = new TypeWrapper(sum);
            return true;
        }
    }
}
