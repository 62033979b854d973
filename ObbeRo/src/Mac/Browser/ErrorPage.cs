/*
 * Builds the complete HTML document shown when a page fails to load. Styles are inline, so the
 * page needs nothing else to render. The numeric error code is written into the message text, and
 * the failed address becomes the target of a "Try again" link.
 */
using System.Net;

namespace ObbeRo.Mac.Browser;

/// <summary>
/// The box's own answer when a page cannot be loaded, instead of a blank
/// browser.
///
/// The failed address goes through <see cref="WebUtility.HtmlEncode"/> before
/// it is placed in the page, so a quote in it cannot break out of the link.
/// </summary>
internal static class ErrorPage
{
    /// <summary>
    /// Has no side effects and returns a new string on each call. The int code is concatenated as
    /// plain digits, so only the address needs encoding.
    /// </summary>
    public static string Html(int errorCode, string failedUrl)
    {
        // A null address becomes an empty string, which leaves the link's href empty instead of
        // throwing.
        string url = WebUtility.HtmlEncode(failedUrl ?? string.Empty);

        // The encoded url appears only inside the href attribute, which is double-quoted, and
        // errorCode appears only in the paragraph text.
        return
            "<!DOCTYPE html>\n" +
            "<html lang=\"en\">\n" +
            "<head>\n" +
            "    <meta charset=\"utf-8\" />\n" +
            "    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />\n" +
            "    <title>Load Error</title>\n" +
            "    <style>\n" +
            "        body { font-family: -apple-system, Helvetica, Arial, sans-serif; padding: 0; margin: 0; }\n" +
            "        .main { background: linear-gradient(to bottom, #1a2b3e, #172637); display: flex; height: 100vh; overflow: hidden;\n" +
            "                flex-direction: column; align-items: center; justify-content: center; }\n" +
            "        .error-wrapper { background: #b13f2a; color: #fff; display: flex; width: 100%; }\n" +
            "        .error { max-width: 1000px; margin: auto; padding: 30px 40px; font-size: 14px; }\n" +
            "        .error p, .error li { color: #f0e4e1; }\n" +
            "        .error h1 { font-size: 30px; margin: 5px 0 4px; }\n" +
            "        .error a { color: #fff; font-weight: 600; }\n" +
            "    </style>\n" +
            "</head>\n" +
            "<body>\n" +
            "    <div class='main'>\n" +
            "        <div class='error-wrapper'>\n" +
            "            <div class='error'>\n" +
            "                <h1>Something went wrong !</h1>\n" +
            "                <p>An error with code '" + errorCode +
            "' has occurred and caused software to stop execution, Please contact your system administrator to investigate the issue.</p>\n" +
            "                <p>Possible causes :</p>\n" +
            "                <ul>\n" +
            "                    <li>Network issues</li>\n" +
            "                    <li>Server Issues</li>\n" +
            "                    <li>High load on the server</li>\n" +
            "                    <li>Server misconfiguration</li>\n" +
            "                    <li>Permission issues</li>\n" +
            "                </ul>\n" +
            "                <p><a href=\"" + url + "\">Try again</a></p>\n" +
            "            </div>\n" +
            "        </div>\n" +
            "    </div>\n" +
            "</body>\n" +
            "</html>";
    }
}
