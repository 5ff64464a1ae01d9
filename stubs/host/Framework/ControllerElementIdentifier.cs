// Stand-in for the framework core's element identifier (ControllerElementIdentifier): a data holder.
namespace Rewired {
    public class ControllerElementIdentifier {
        public int id;
        public string name;
        public string positiveName;
        public string negativeName;
        public ControllerElementType elementType;
        public bool isMappableOnPlatform;

        public ControllerElementIdentifier(int id, string name, string positiveName, string negativeName, ControllerElementType elementType, bool isMappableOnPlatform) {
            this.id = id; this.name = name; this.positiveName = positiveName; this.negativeName = negativeName;
            this.elementType = elementType; this.isMappableOnPlatform = isMappableOnPlatform;
        }

        public ControllerElementIdentifier(ControllerElementIdentifier source)
            : this(source.id, source.name, source.positiveName, source.negativeName, source.elementType, source.isMappableOnPlatform) {
        }
    }
}
