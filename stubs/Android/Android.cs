namespace Android.Content
{
    public class Context { }
}
namespace Android.Graphics
{
    public class Bitmap { }
}
namespace Android.Views
{
    // PageRendering.cs / PagesEnumerator.cs have `using Android.Views;` but resolve no type from it.
    internal static class GapscanNamespacePlaceholder { }
}
