// Stands in for CefSharp's JavascriptResponse (the answer of a script run in the page), not served here.
// Callers: 010_bratevio/src/LoginWindow.cs and CommonForm.cs invokeJS (reads Result). The stand-in runs no
// script, so Result stays null.
namespace CefSharp
{
    public class JavascriptResponse
    {
        public object Result { get; set; }
    }
}
