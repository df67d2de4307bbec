// Stands in for CefSharp's CefMenuCommand (a context menu command id), not served here.
// Named by 010_bratevio/src/CefAdapterHandler.cs (OnContextMenuCommand); no value is named.
namespace CefSharp
{
    public enum CefMenuCommand
    {
    }
}
