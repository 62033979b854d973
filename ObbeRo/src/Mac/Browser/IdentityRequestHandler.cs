/*
 * Attaches identity headers to every outgoing browser request. One resource handler is built at
 * construction and returned for each request. Before each load, that handler passes the request's
 * URL and header map to IdentityHeaders, then writes the map back onto the request.
 */
using System.Collections.Specialized;
using ObbeRo.Core.Browser;
using Xilium.CefGlue;
using Xilium.CefGlue.Common.Handlers;

namespace ObbeRo.Mac.Browser;

/// <summary>
/// Hands the headers of every request to <see cref="IdentityHeaders"/>, which
/// decides from the request's address what it carries.
/// </summary>
internal sealed class IdentityRequestHandler : RequestHandler
{
    private readonly ResourceHandler resources;

    public IdentityRequestHandler(IdentityHeaders headers)
    {
        resources = new ResourceHandler(headers);
    }

    /// <summary>
    /// Returns the same shared handler for every request, whether it is a navigation or a download,
    /// and leaves disableDefaultHandling unchanged.
    /// </summary>
    protected override CefResourceRequestHandler? GetResourceRequestHandler(
        CefBrowser browser,
        CefFrame frame,
        CefRequest request,
        bool isNavigation,
        bool isDownload,
        string requestInitiator,
        ref bool disableDefaultHandling) => resources;

    private sealed class ResourceHandler : CefResourceRequestHandler
    {
        private readonly IdentityHeaders headers;

        public ResourceHandler(IdentityHeaders headers)
        {
            this.headers = headers;
        }

        /// <summary>
        /// Null sets no cookie access filter.
        /// </summary>
        protected override CefCookieAccessFilter? GetCookieAccessFilter(
            CefBrowser browser,
            CefFrame frame,
            CefRequest request) => null;

        protected override CefReturnValue OnBeforeResourceLoad(
            CefBrowser browser,
            CefFrame frame,
            CefRequest request,
            CefCallback callback)
        {
            NameValueCollection map = request.GetHeaderMap();
            // Apply reads the URL and works on the collection, so any headers it adds or changes
            // are in map when it returns.
            headers.Apply(request.Url, map);
            // The map is written back before the load continues. Without this step, what Apply did
            // would never reach the request.
            request.SetHeaderMap(map);
            return CefReturnValue.Continue;
        }
    }
}
