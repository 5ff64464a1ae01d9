// Stand-in for the framework core's small helpers (Rewired.Utils.MiscTools): the called members only.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Rewired.Utils {
    public static class MiscTools {
        public static void Swap<T>(ref T a, ref T b) {
            T t = a;
            a = b;
            b = t;
        }

        // a GUID made of the text's SHA-256 hash, so the same text always gives the same GUID
        public static Guid CreateGuidHashSHA256(string text) {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty));
            byte[] b = new byte[16];
            Array.Copy(hash, b, 16);
            return new Guid(b);
        }
    }
}
