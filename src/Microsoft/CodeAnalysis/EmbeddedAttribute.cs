/*
 * Declares a member-less marker attribute whose presence alone carries meaning.
 */
namespace Microsoft.CodeAnalysis
{
    sealed class EmbeddedAttribute : System.Attribute
    {
        public EmbeddedAttribute() { }
    }
}
