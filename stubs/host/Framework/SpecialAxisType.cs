// Stand-in for the framework core's special axis kind (Data.Mapping.SpecialAxisType).
namespace Rewired.Data.Mapping {
    public enum SpecialAxisType {
        None = 0,
    }
}
