/*
 * Replaces a failed main-frame load with a built-in error page; the other load callbacks do
 * nothing. OnLoadError skips subframe failures and error code -3. Otherwise it HTML-encodes the
 * failed URL and splices it and the error code into an inline page. It then loads that page into
 * the same browser, and the page's Try again link points back at the failed URL.
 */
using CefSharp;
using CefSharp.WinForms;
using System.Net;

namespace ObbeRo.includes.Browser.Handlers
{
    public class LoadHandler : ILoadHandler
    {
        public void OnFrameLoadEnd(IWebBrowser browserControl, FrameLoadEndEventArgs frameLoadEndArgs)
        {
        }

        public void OnFrameLoadStart(IWebBrowser browserControl, FrameLoadStartEventArgs frameLoadStartArgs)
        {
        }

        public void OnLoadError(IWebBrowser browserControl, LoadErrorEventArgs loadErrorArgs)
        {
            // Subframe failures are ignored so a failing iframe cannot replace the whole page;
            // error code -3 also leaves the current page untouched.
            if (!loadErrorArgs.Frame.IsMain || (int)loadErrorArgs.ErrorCode == -3) return;

            // A null FailedUrl becomes an empty link. Encoding keeps the URL inside its href: a
            // double quote in the URL becomes &quot; instead of closing the attribute.
            var encodedUrl = WebUtility.HtmlEncode(loadErrorArgs.FailedUrl ?? string.Empty);

            // This is a verbatim string, so doubled quotes produce literal quotes. The error code
            // goes in through its enum ToString, which shows a named code as its name and an
            // unnamed value as its number.
            var html = @"<!DOCTYPE html>
<html lang=""en"">
<head>   
    <meta charset=""utf-8"" />
    <link type=""image/png"" rel=""icon"" href=""%PUBLIC_URL%/favicon.png"" />
    <meta name=""viewport"" content=""width=device-width, initial-scale=1"" />
    <title>Load Error</title>
</head>
<body>
    <style>
        body {
            font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
            padding: 0;
            margin: 0;
        }
        .main { 
            padding:0;
            margin:0;
            background: linear-gradient(to bottom, #1a2b3e, #172637);
            display:flex;
            height: 100vh;
            overflow: hidden;
            flex-direction: column;
            align-items: center;
            justify-content: center;
        }

        .error {
            max-width:1000px;
            margin:auto;
            padding:30px 40px;
            text-align:left;
            font-size:14px;
            border-radius:20px;
            border:none;
        }

        .error-wrapper {
            background:#b13f2a;
            color:#fff;
            position:relative;
            display: flex;
            width: 100%;
            height: auto;
        }

        .error p {
            color:#dedede
        }

        .error a {
            color:#fff;
            font-weight:600;
        }

        .error h1 {
            font-size:30px;
            margin-bottom:4px;
            margin-top:5px;
        }
    </style>

    <div class='main'>
        <div class='error-wrapper'>
            <div class='error'>
                <h1>Something went wrong !</h1>
                <p>An error with code '" + loadErrorArgs.ErrorCode.ToString() + @"'
        has occurred and caused software to stop execution, Please contact your system administrator to investigate the issue. </p>
                <p>Possible causes : </p>
                <ul>
                    <li>Network issues</li>
                    <li>Server Issues</li>
                    <li>High load on the server</li>
                    <li>Server misconfiguration</li>
                    <li>Permission issues</li>
                </ul>
                <p><a href=""" + encodedUrl + @""">Try again</a></p>
            </div>
        </div>
    </div>
</body>
</html>";

            ((ChromiumWebBrowser)browserControl).LoadHtml(html);
        }

        /// <summary>
        /// This is left empty like the frame start and end callbacks, since ILoadHandler requires
        /// all four members.
        /// </summary>
        public void OnLoadingStateChange(
            IWebBrowser browserControl,
            LoadingStateChangedEventArgs loadingStateChangedArgs
        )
        {
        }
    }
}
