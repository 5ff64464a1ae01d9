// Stand-in for the framework core's hat kind (Data.Mapping.HatType).
namespace Rewired.Data.Mapping {
    public enum HatType {
        EightWay = 0,
        FourWay = 1,
    }
}
