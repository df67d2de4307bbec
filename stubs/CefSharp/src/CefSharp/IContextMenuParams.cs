// Stands in for CefSharp's IContextMenuParams (where and on what the menu opens), not served here.
// Named by 010_bratevio/src/CefAdapterHandler.cs (ChromiumMenuHandler); no member is called.
namespace CefSharp
{
    public interface IContextMenuParams
    {
    }
}
