// Stands in for CefSharp's KeyType (the kind of a key event), not served here.
// Caller: 010_bratevio/src/CefAdapterHandler.cs (KeyType.KeyUp).
namespace CefSharp
{
    public enum KeyType
    {
        KeyUp
    }
}
