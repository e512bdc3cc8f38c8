/*
 * Declares an internal, sealed, empty attribute class that is itself marked Embedded and
 * compiler-generated.
 */
namespace Microsoft.CodeAnalysis
{
	[global::Microsoft.CodeAnalysis.Embedded]
	[global::System.Runtime.CompilerServices.CompilerGenerated]
	internal sealed class EmbeddedAttribute : global::System.Attribute
	{
		public EmbeddedAttribute()
		{
		}
	}
}
