// Stand-in for Marshal.ReleaseComObject: no COM object stands behind the Excel stand-in, and Mono's
// Marshal.ReleaseComObject throws for any other object. Declared in the global namespace, so it is
// found before the one that 'using System.Runtime.InteropServices' brings in.
public static class Marshal
{
    /// <summary>
    /// Always 0 here; the real method returns the remaining reference count.
    /// </summary>
    public static int ReleaseComObject(object o)
    {
        return 0;
    }
}
