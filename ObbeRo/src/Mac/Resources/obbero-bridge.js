// The page's face of the box: window.obbero, with the names the Windows app's bridge offers.
// Each call goes to window.__obbeRoNative, whose methods (named in camel case) return promises,
// so every call here returns a promise too. MainWindow runs this at load start and again at load
// end; a second run on the same page keeps the object already there.
(function () {
    var native = window.__obbeRoNative;
    if (!native || (window.obbero && window.obbero.__native === native)) {
        return;
    }

    function call(name) {
        var args = Array.prototype.slice.call(arguments, 1);
        return Promise.resolve().then(function () {
            return native[name].apply(native, args);
        });
    }

    // The native answer to PrintToPdf is {Success, Message}; the page is given {status, message}.
    function pdfAnswer(result) {
        result = result || {};
        return {
            status: !!(result.success !== undefined ? result.success : result.Success),
            message: (result.message !== undefined ? result.message : result.Message) || ''
        };
    }

    window.obbero = {
        __native: native,
        isBoxed: true,
        getVersion: function () { return call('getVersion'); },
        getIPAddress: function () { return call('getIPAddress'); },
        getWorkStation: function () { return call('getWorkStation'); },
        hideMenuStrip: function () { return call('hideMenuStrip'); },
        showMenuStrip: function () { return call('showMenuStrip'); },
        ToolStripBG: function (r, g, b) { return call('toolStripBG', r, g, b); },
        ToolStripColor: function (r, g, b) { return call('toolStripColor', r, g, b); },
        confirm: function (text) { return call('confirm', String(text)); },
        warning: function (text) { return call('warning', String(text)); },
        error: function (text) { return call('error', String(text)); },
        PrintOrderJson: function (json) { return call('printOrderJson', json); },
        PrintBillJson: function (json) { return call('printBillJson', json); },
        OpenCashDrawer: function (printerName) { return call('openCashDrawer', printerName); },
        GetInstalledPrinters: function () { return call('getInstalledPrinters'); },
        showDevTools: function () { return call('showDevTools'); },
        PrintPreview: function (html, title) { return call('printPreview', html, title); },
        PrintToPdf: function (data, fileName, callback) {
            return call('printToPdf', data, fileName).then(pdfAnswer, function (failure) {
                return { status: false, message: 'PDF Printing Failed: ' + (failure && failure.message || failure) };
            }).then(function (answer) {
                if (typeof callback === 'function') {
                    callback(answer);
                }
                return answer;
            });
        },
        console: function (cmd) { return call('console', String(cmd)); }
    };
})();
