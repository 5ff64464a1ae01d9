// Stand-in for the framework core's misc helpers (Utils.MiscTools): the called members only.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Rewired.Utils {
    public static class MiscTools {
        // a GUID made of the vendor and product ids, so one model always gives the same GUID
        public static Guid CreateHIDProductGuid(int vendorId, int productId) {
            byte[] b = new byte[16];
            BitConverter.GetBytes((ushort)vendorId).CopyTo(b, 0);
            BitConverter.GetBytes((ushort)productId).CopyTo(b, 2);
            return new Guid(b);
        }

        public static Guid CreateGuidHashSHA1(string text) {
            byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty));
            byte[] b = new byte[16];
            Array.Copy(hash, b, 16);
            return new Guid(b);
        }

        public static void Swap<T>(ref T a, ref T b) {
            T t = a;
            a = b;
            b = t;
        }

        public static Guid CreateGuidHashSHA256(string text) {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty));
            byte[] b = new byte[16];
            Array.Copy(hash, b, 16);
            return new Guid(b);
        }
    }
}
