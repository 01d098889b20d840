/*
 * Module-only attribute, applied once and not inherited, recording a single integer as Version.
 */
namespace System.Runtime.CompilerServices
{
#nullable enable
    [System.AttributeUsage(System.AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    sealed partial class RefSafetyRulesAttribute : Attribute
    {
        public RefSafetyRulesAttribute(int a) => this.Version = a;
    }
}
