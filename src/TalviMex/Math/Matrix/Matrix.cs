namespace TalviMex.Math.Matrix
{
    internal static class GapscanNamespacePlaceholder { }
}
