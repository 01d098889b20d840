// Stand-in for the host game engine's code-stripping marker (keep this type).
using System;

namespace UnityEngine.Scripting {
    public sealed class PreserveAttribute : Attribute {
    }
}
