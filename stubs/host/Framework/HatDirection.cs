// Stand-in for the framework core's hat direction (Data.Mapping.HatDirection).
namespace Rewired.Data.Mapping {
    public enum HatDirection {
        Up = 0,
        UpRight = 1,
        Right = 2,
        DownRight = 3,
        Down = 4,
        DownLeft = 5,
        Left = 6,
        UpLeft = 7,
    }
}
