/// <summary>
/// Exposes this assembly and its version, read once at type initialization.
/// </summary>
public static class WelnotorWinUpdateAssembly
{
    public static readonly System.Reflection.Assembly Reference = typeof(WelnotorWinUpdateAssembly).Assembly;
    public static readonly System.Version Version = Reference.GetName().Version;
}
