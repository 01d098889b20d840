// Stand-in for the host game engine's inspector and component attributes (markers only).
using System;

namespace UnityEngine {
    public sealed class SerializeField : Attribute {
    }

    public sealed class HideInInspector : Attribute {
    }

    public sealed class HeaderAttribute : Attribute {
        public readonly string header;

        public HeaderAttribute(string header) {
            this.header = header;
        }
    }

    public sealed class TextAreaAttribute : Attribute {
    }

    public sealed class DisallowMultipleComponent : Attribute {
    }
}
