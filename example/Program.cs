using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MiniblinkSharp.MiniBlinkAPI;
using MiniblinkSharp.SkyBrowserAPI;

namespace Example
{
    // A form that shows page.html in a SkyBrowser, answers the page's invokeApi calls, and is dragged by
    // the page's top strip (but for a button-sized place at its right end).
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Form form = new Form { ClientSize = new Size(640, 480) };
            SkyBrowser browser = new SkyBrowser { Dock = DockStyle.Fill };
            browser.CaptionRect = new Rectangle(0, 0, 640, 40);
            browser.ClipFromCaptionRectList.Add(new Rectangle(600, 0, 40, 40));
            browser.ApiInvokeParser = (api, functions) =>
            {
                Console.WriteLine("invokeApi(\"" + api + "\") with " + functions.Length + " callback(s)");
                foreach (JsFunctionProxy function in functions)
                {
                    Console.WriteLine("callback returned: " + function.Call("hello from the host"));
                }
                return "ok";
            };
            browser.newWindowsEvent += url =>
            {
                Console.WriteLine("new window: " + url);
                return false;
            };
            browser.Url = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "page.html")).AbsoluteUri;
            form.Controls.Add(browser);
            Application.Run(form);
        }
    }
}
