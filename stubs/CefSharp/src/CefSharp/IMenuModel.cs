// Stands in for CefSharp's IMenuModel (the items of the page's context menu), not served here.
// Caller: 010_bratevio/src/CefAdapterHandler.cs (model.Clear()).
namespace CefSharp
{
    public interface IMenuModel
    {
        void Clear();
    }
}
