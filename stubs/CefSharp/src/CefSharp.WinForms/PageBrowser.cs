// Stands in for the browser behind CefSharp's WinForms control (what GetBrowser() returns), not served here.
// Callers: see IBrowser. Closing the browser ends its page: its registered objects take no more calls;
// a reload loads the page again.
namespace CefSharp.WinForms
{
    internal class PageBrowser : IBrowser
    {
        private readonly ChromiumWebBrowser control;
        private bool closed;

        internal PageBrowser(ChromiumWebBrowser control)
        {
            this.control = control;
        }

        public void CloseBrowser(bool forceClose)
        {
            closed = true;
            PageCalls.closed(control);
        }

        public void Reload(bool ignoreCache = false)
        {
            if (!closed && control.IsHandleCreated)
            {
                PageCalls.loaded(control);
            }
        }

        public void ShowDevTools()
        {
        }
    }
}
