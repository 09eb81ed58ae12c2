namespace Microsoft.CodeAnalysis
{
    // WORKAROUND: See https://developercommunity.visualstudio.com/t/NET-Source-Generators-fail-when-roslyn/1511883
    internal sealed class EmbeddedAttribute : System.Attribute { public EmbeddedAttribute() { } }
}
