// Stands in for CefSharp's CefSharp.Enums.DragOperationsMask (the drag operations allowed), not served here.
// Named by 010_bratevio/src/CefAdapterHandler.cs (OnDragEnter); no value is named.
namespace CefSharp.Enums
{
    public enum DragOperationsMask
    {
    }
}
