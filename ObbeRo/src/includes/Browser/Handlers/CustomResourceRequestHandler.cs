/*
 * Attaches identity headers to outgoing browser resource requests before they load. A single
 * IdentityHeaders instance is built once from the running assembly's version and a cached machine
 * identity, and all handler instances share it. For each request it is given the request URL and
 * header collection, the collection is written back, and loading always continues.
 */
using CefSharp;
using CefSharp.Handler;
using ObbeRo.Core.Browser;
using ObbeRo.Core.Identity;
using ObbeRo.includes.Identity;
using System;
using System.Collections.Specialized;
using System.Reflection;

namespace ObbeRo.includes.Browser.Handlers;

public class CustomResourceRequestHandler : ResourceRequestHandler
{
    private static readonly IdentityHeaders identityHeaders = new IdentityHeaders(
        Assembly.GetExecutingAssembly().GetName().Version.ToString(),
        new CachedMachineIdentity(MachineIdentity.ForThisMachine)
    );

    protected override CefReturnValue OnBeforeResourceLoad(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser,
        IFrame frame,
        IRequest request,
        IRequestCallback callback
    )
    {
        NameValueCollection headers = request.Headers;
        identityHeaders.Apply(request.Url, headers);
        request.Headers = headers;
        return CefReturnValue.Continue;
    }
}
