using System;
using System.Runtime.InteropServices;
using MiniblinkSharp.SkyBrowserAPI;

namespace MiniblinkSharp.MiniBlinkAPI
{
    // A function that the page handed to invokeApi, to be called back by the host.
    public class JsFunctionProxy
    {
        private readonly SkyBrowser browser;
        private readonly long function;

        public JsFunctionProxy(SkyBrowser browser, long function)
        {
            this.browser = browser;
            this.function = function;
        }

        // Calls the page function with one string argument and returns its result as a string.
        public string Call(string argument)
        {
            IntPtr es = MiniBlink.wkeGlobalExec(browser.handle);
            long ret = browser.CallJavaScript(function, new long[] { MiniBlink.jsStringW(es, argument) });
            return Marshal.PtrToStringUni(MiniBlink.jsToTempStringW(es, ret));
        }
    }
}
