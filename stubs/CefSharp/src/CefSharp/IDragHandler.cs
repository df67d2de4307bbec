// Stands in for CefSharp's IDragHandler (drag and drop into the page), not served here.
// Implemented by 010_bratevio/src/CefAdapterHandler.cs (ChromiumDragHandler: OnDragEnter, also explicitly,
// and the four-argument OnDraggableRegionsChanged).
using System.Collections.Generic;

namespace CefSharp
{
    public interface IDragHandler
    {
        bool OnDragEnter(IWebBrowser chromiumWebBrowser, IBrowser browser, IDragData dragData, CefSharp.Enums.DragOperationsMask mask);

        void OnDraggableRegionsChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IList<DraggableRegion> regions);
    }
}
