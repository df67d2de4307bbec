// Stands in for CefSharp's CefSharp.Handler.RequestHandler (the base request handler), not served here.
// Derived from by 010_bratevio/src/WebviewRequest.cs, which overrides OnBeforeBrowse and
// GetResourceRequestHandler and calls the base of each. The base lets navigation go on (false) and leaves
// each resource to default handling (null). The stand-in makes no requests, so it never calls them itself.
namespace CefSharp.Handler
{
    public class RequestHandler : IRequestHandler
    {
        protected virtual bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
        {
            return false;
        }

        protected virtual IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            return null;
        }
    }
}
