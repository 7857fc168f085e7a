// Stand-in for the Android platform (Mono.Android): only the members this project calls.
namespace Android.Content
{
    /// <summary>The host's context that a view is created in.</summary>
    public class Context
    {
    }
}
