/*
 * Adds a read-only integer Version field to RefSafetyRulesAttribute.
 */
namespace System.Runtime.CompilerServices
{
    sealed partial class RefSafetyRulesAttribute
    {
        public readonly int Version;
    }
}
