namespace ObbeRo.Core.Cef;

// The Windows app imports this namespace. It must not declare a type
// named Cef, which would hide CefSharp's Cef class from that app.
internal static class BrowserNamespace;
