// Stands in for CefSharp's IRequest (a request the page makes), not served here.
// Caller: 010_bratevio/src/WebviewRequest.cs (GetHeaderByName("x-authorization")).
namespace CefSharp
{
    public interface IRequest
    {
        string GetHeaderByName(string name);
    }
}
