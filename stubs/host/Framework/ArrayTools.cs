// Stand-in for the framework core's array helpers (Utils.ArrayTools): the called members only.
namespace Rewired.Utils {
    public static class ArrayTools {
        public static int IndexOf<T>(T[] array, T value) { return array == null ? -1 : System.Array.IndexOf(array, value); }
        public static void Fill<T>(T[] array, T value) { if (array != null) System.Array.Fill(array, value); }
        public static bool Contains<T>(T[] array, T value) { return IndexOf(array, value) >= 0; }
    }
}
