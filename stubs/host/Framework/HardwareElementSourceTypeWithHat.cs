// Stand-in for the framework core's kind of a hardware map element's source (Data.Mapping.HardwareElementSourceTypeWithHat).
namespace Rewired.Data.Mapping {
    public enum HardwareElementSourceTypeWithHat {
        Button = 0,
        Axis = 1,
        Hat = 2,
        Custom = 3,
    }
}
