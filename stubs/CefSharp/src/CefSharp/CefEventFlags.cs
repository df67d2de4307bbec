// Stands in for CefSharp's CefEventFlags (the modifier keys of an event), not served here.
// Caller: 010_bratevio/src/CefAdapterHandler.cs (CefEventFlags.ControlDown; 0 is no modifier).
namespace CefSharp
{
    public enum CefEventFlags
    {
        ControlDown = 1
    }
}
