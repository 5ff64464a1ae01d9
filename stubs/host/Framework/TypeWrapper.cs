// Stand-in for the framework core's typed value (Utils.Classes.Data.TypeWrapper): holds a value and its kind.
namespace Rewired.Utils.Classes.Data {
    public struct TypeWrapper {
        public enum DataType {
            None = 0,
            Float = 1,
        }

        public DataType type;
        float floatValue;

        public TypeWrapper(float value) { type = DataType.Float; floatValue = value; }

        public static explicit operator float(TypeWrapper value) { return value.floatValue; }
    }
}
