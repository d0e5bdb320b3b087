// Stand-in for the obfuscator's string decoder `e` that the plug-in's hidden strings call (e.a("…"), e.a("…", 12345)).
// It decodes nothing: it returns the text it is given, unchanged. Compiled into the plug-in's build (linked file).
internal static class e
{
    public static string a(string text) => text;

    public static string a(string text, int key) => text;
}
