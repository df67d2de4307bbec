// Stands in for CefSharp's BindingOptions (how a registered object is shown to the page), not served here.
// Callers: 010_bratevio/src/LoginWindow.cs, CommonForm.cs, Webview.cs (CamelCaseJavascriptNames = false).
// The stand-in's page calls match method names without regard to case, so the option changes nothing here.
namespace CefSharp
{
    public class BindingOptions
    {
        public bool CamelCaseJavascriptNames { get; set; }
    }
}
