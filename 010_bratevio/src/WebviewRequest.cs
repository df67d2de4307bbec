/*
 * CefSharp request handler tied to a Webview. For each resource request carrying a non-empty
 * x-authorization header, it stores the current Unix time in the form's accesstime attribute;
 * otherwise it keeps CefSharp's default behaviour.
 */
using CefSharp;
using CefSharp.Handler;
using com.zalsalio.kabala.commons;

namespace bratevio
{
    class WebviewRequest:RequestHandler
    {
        Webview webclient;
        public WebviewRequest(Webview webview) {
            webclient = webview;
        }

        protected override bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
        {
            return base.OnBeforeBrowse(chromiumWebBrowser, browser, frame, request, userGesture, isRedirect);
        }
        protected override IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            // Only the time the header was seen is stored, never the header value itself.
            string access = request.GetHeaderByName("x-authorization");
            if (webclient != null) {
                if (access != null && access.Length > 0) {
                    webclient.setAttribute("accesstime", KTimeTools.GetUnixTime() + "");
                }
            }
            return base.GetResourceRequestHandler(chromiumWebBrowser, browser, frame, request, isNavigation, isDownload, requestInitiator, ref disableDefaultHandling);
        }

    }
}
