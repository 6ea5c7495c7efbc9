using System.ComponentModel;

// Required for compiler functionality.

namespace Microsoft.CodeAnalysis
{
    // This attribute allows source generators to author APIs that will be used by the compiler
    // when compiling the consuming assembly. Generator authors can embed a copy of this attribute
    // to avoid the need for unnecessary assembly references.
    internal sealed class EmbeddedAttribute : System.Attribute
    {
        public EmbeddedAttribute()
        {
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class IsReadOnlyAttribute : Attribute
    {
        public IsReadOnlyAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }

#if !NET7_0_OR_GREATER
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int version)
        {
            this.Version = version;
        }
    }
#endif
}
