// Stands in for CefSharp's IRunContextMenuCallback (the answer to a custom context menu), not served here.
// Named by 010_bratevio/src/CefAdapterHandler.cs (RunContextMenu); no member is called.
namespace CefSharp
{
    public interface IRunContextMenuCallback
    {
    }
}
