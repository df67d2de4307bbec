// Stands in for CefSharp's IKeyboardHandler (key events of the page), not served here.
// Implemented by 010_bratevio/src/CefAdapterHandler.cs (CEFKeyBoardHander), set as KeyboardHandler in
// LoginWindow.cs, CommonForm.cs and Webview.cs. The stand-in shows no page, so it raises no key events.
namespace CefSharp
{
    public interface IKeyboardHandler
    {
        bool OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey);

        bool OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut);
    }
}
