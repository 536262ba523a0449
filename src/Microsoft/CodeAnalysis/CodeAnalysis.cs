#pragma warning disable CS1591, CS0618, SA1031, MA0016

namespace Microsoft.CodeAnalysis
{
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    [global::Microsoft.CodeAnalysis.EmbeddedAttribute]
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The Embedded attribute here resolves to EmbeddedAttribute declared above, because C# lets
    /// the Attribute suffix be dropped.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    [global::Microsoft.CodeAnalysis.Embedded]
    [global::System.AttributeUsage(AttributeTargets.Module, AllowMultiple=false, Inherited=false)]
    internal sealed class RefSafetyRulesAttribute : global::System.Attribute
    {
        /// <summary>
        /// The constructor is the only place this readonly field is set, so the version cannot
        /// change after the attribute is built.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute(int version)
        {
            this.Version = version;
        }
    }
}
