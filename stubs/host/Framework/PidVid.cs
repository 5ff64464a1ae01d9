// Stand-in for the framework core's product/vendor id pair.
namespace Rewired {
    public struct PidVid : System.IEquatable<PidVid> {
        public ushort productId;
        public ushort vendorId;

        public PidVid(ushort productId, ushort vendorId) {
            this.productId = productId;
            this.vendorId = vendorId;
        }

        // from a DirectInput product GUID: its first four bytes hold the vendor id (low word) and product id
        public PidVid(System.Guid productGuid) {
            byte[] b = productGuid.ToByteArray();
            vendorId = System.BitConverter.ToUInt16(b, 0);
            productId = System.BitConverter.ToUInt16(b, 2);
        }

        public bool Equals(PidVid other) { return productId == other.productId && vendorId == other.vendorId; }
        public override bool Equals(object obj) { return obj is PidVid && Equals((PidVid)obj); }
        public override int GetHashCode() { return (vendorId << 16) | productId; }
        public override string ToString() { return "vid 0x" + vendorId.ToString("x4") + " pid 0x" + productId.ToString("x4"); }
    }
}
