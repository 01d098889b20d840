// Stand-in for the host game engine's transform: position, rotation and scale in a parent chain.
using System.Collections.Generic;

namespace UnityEngine {
    public class Transform : Component {
        internal Transform parentRaw;
        internal List<Transform> children = new List<Transform>();
        Vector3 _localScale = new Vector3(1f, 1f, 1f);
        Quaternion _localRotation = Quaternion.identity;

        public Vector3 localPosition { get; set; }

        public Vector3 localScale {
            get => _localScale;
            set => _localScale = value;
        }

        public Vector3 position {
            get => parentRaw == null ? localPosition : parentRaw.position + parentRaw.rotation * Vector3.Scale(parentRaw.lossyScale, localPosition);
            set => localPosition = parentRaw == null ? value : Divide(Quaternion.Inverse(parentRaw.rotation) * (value - parentRaw.position), parentRaw.lossyScale);
        }

        public Quaternion rotation {
            get => parentRaw == null ? _localRotation : parentRaw.rotation * _localRotation;
            set => _localRotation = parentRaw == null ? value : Quaternion.Inverse(parentRaw.rotation) * value;
        }

        /// <summary>
        /// Private in this stub, unlike Unity, where lossyScale is a public read-only property;
        /// here it is the product of the local scales along the parent chain.
        /// </summary>
        Vector3 lossyScale => parentRaw == null ? _localScale : Vector3.Scale(parentRaw.lossyScale, _localScale);

        /// <summary>Setting the parent keeps the world position, rotation and scale, as the engine does.</summary>
        public Transform parent {
            get => parentRaw;
            set {
                var p = position;
                var r = rotation;
                var s = lossyScale;
                parentRaw?.children.Remove(this);
                parentRaw = value;
                value?.children.Add(this);
                position = p;
                rotation = r;
                _localScale = value == null ? s : Divide(s, value.lossyScale);
            }
        }

        static Vector3 Divide(Vector3 a, Vector3 b) =>
            new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

        internal override void Cloned() {
            base.Cloned();
            parentRaw = null;
            children = new List<Transform>();
        }
    }
}
