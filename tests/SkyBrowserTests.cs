/*
 * Tests a SkyBrowser subclass by calling its protected input and focus handlers directly. They
 * check what reached the page by draining the page script's log through take(), and check painting
 * by rendering the control to a bitmap. xUnit builds a new instance for each test, so each test
 * gets its own temporary folder holding two pages. Dispose removes that folder again. A test must
 * call Show before it touches browser or form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using MiniblinkSharp.MiniBlinkAPI;
using MiniblinkSharp.SkyBrowserAPI;
using Xunit;

// Each test hosts a SkyBrowser in a real form, on the stand-in engine (stubs/bin on LD_LIBRARY_PATH).
public class SkyBrowserTests : IDisposable
{
    // On the stand-in's page API: background is the page's colour, cursor its cursor type; the handlers
    // record what reaches the page, take() hands the record over, run(code) evaluates code in the page.
    const string Script = @"<script>
var background = 0x204080, cursor = 0, log = [];
function record() { log.push(Array.prototype.join.call(arguments)); }
function onmouse(message, x, y, flags) { record('mouse', message, x, y, flags); }
function onwheel(x, y, delta, flags) { record('wheel', x, y, delta, flags); }
function onkeydown(key, flags, systemKey) { record('down', key, flags, systemKey); }
function onkeyup(key, flags, systemKey) { record('up', key, flags, systemKey); }
function onkeypress(key, flags, systemKey) { record('press', key, flags, systemKey); }
function onfocus() { record('focus'); }
function onblur() { record('blur'); }
function take() { var text = log.join(';'); log = []; return text; }
function run(code) { return eval(code); }
function sum(json) { var o = JSON.parse(json); return o.a + o.b; }
</script>";

    /// <summary>
    /// Exposes the control's protected handlers so that tests can feed input without real window
    /// messages.
    /// </summary>
    class TestBrowser : SkyBrowser
    {
        public void Press(MouseButtons button, int x, int y) => OnMouseDown(new MouseEventArgs(button, 1, x, y, 0));
        public void Release(MouseButtons button, int x, int y) => OnMouseUp(new MouseEventArgs(button, 1, x, y, 0));
        public void MoveTo(int x, int y) => OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, x, y, 0));
        public void Scroll(int x, int y, int delta) => OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, x, y, delta));
        public void Key(Keys key, char character)
        {
            OnKeyDown(new KeyEventArgs(key));
            OnKeyUp(new KeyEventArgs(key));
            KeyPressEventArgs press = new KeyPressEventArgs(character);
            OnKeyPress(press);
            // The control must mark every key press as handled.
            Assert.True(press.Handled);
        }
        public void FocusAndBlur()
        {
            OnGotFocus(EventArgs.Empty);
            OnLostFocus(EventArgs.Empty);
        }
        /// <summary>
        /// Reports whether the control claimed the key as an input key in OnPreviewKeyDown.
        /// </summary>
        public bool IsInput(Keys key)
        {
            PreviewKeyDownEventArgs e = new PreviewKeyDownEventArgs(key);
            OnPreviewKeyDown(e);
            return e.IsInputKey;
        }
    }

    /// <summary>
    /// A site whose DesignMode is true makes the hosted control's DesignMode true.
    /// </summary>
    class DesignSite : ISite
    {
        public IComponent Component => null;
        public IContainer Container => null;
        public bool DesignMode => true;
        public string Name { get; set; }
        public object GetService(Type serviceType) => null;
    }

    /// <summary>
    /// The folder has a random name, so each test instance gets its own folder, which Dispose
    /// deletes with its contents.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string page, other;
    Form form;
    TestBrowser browser;

    public SkyBrowserTests()
    {
        Directory.CreateDirectory(dir);
        page = Write("page.html", "<html><head><title>Test page</title></head>" + Script + "</html>");
        // Unlike page, this page has none of the script handlers, so Run cannot be used while it
        // is loaded.
        other = Write("other.html", "<title>Other page</title><script>var background = 0x00ff00;</script>");
    }

    public void Dispose()
    {
        form?.Dispose();
        Directory.Delete(dir, true);
    }

    string Write(string name, string html)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, html);
        return new Uri(path).AbsoluteUri;
    }

    void Show(string url = null, ISite site = null)
    {
        form = new Form { ClientSize = new Size(200, 100) };
        browser = new TestBrowser { Dock = DockStyle.Fill, Site = site };
        // Setting Url before the control joins the form means the load happens when the view is
        // created, as AUrlSetBeforeCreationLoadsAtCreation checks.
        if (url != null)
        {
            browser.Url = url;
        }
        form.Controls.Add(browser);
        form.Show();
        // Lets the show, layout and first paint messages run before the test continues.
        Application.DoEvents();
    }

    /// <summary>
    /// Evaluates code through the page's run function, and the result comes back as a string.
    /// </summary>
    string Run(string code) => browser.CallJavaScript("run", code);

    // The colour that the control paints at (x, y), as 0xRRGGBB.
    int Rgb(int x, int y)
    {
        using (Bitmap bitmap = new Bitmap(browser.Width, browser.Height))
        {
            browser.DrawToBitmap(bitmap, new Rectangle(Point.Empty, browser.Size));
            // The mask drops alpha, so an opaque 0xFF204080 pixel yields 0x204080.
            return bitmap.GetPixel(x, y).ToArgb() & 0xFFFFFF;
        }
    }

    [Fact]
    public void UrlAndOpenUrlLoadThePageAndADirtyViewIsPainted()
    {
        Show();
        browser.Url = page;
        Assert.True(MiniBlink.wkeIsDirty(browser.handle));
        // Pumps messages for at most 40 rounds of 25 ms, about one second, until the view has been
        // painted.
        for (int i = 0; i < 40 && MiniBlink.wkeIsDirty(browser.handle); i++)
        {
            Thread.Sleep(25);
            Application.DoEvents();
        }
        Assert.False(MiniBlink.wkeIsDirty(browser.handle));
        // (199, 99) is the bottom-right pixel of the 200 by 100 client area.
        Assert.Equal(0x204080, Rgb(199, 99));
        browser.OpenUrl(other);
        // No pumping happens between OpenUrl and this check, so the new page must load and paint
        // at once.
        Assert.Equal(0x00ff00, Rgb(0, 0));
    }

    [Fact]
    public void TheViewFollowsTheControlsSize()
    {
        Show(page);
        // Forces a paint at the old size before resizing.
        Rgb(0, 0);
        form.ClientSize = new Size(300, 150);
        // The bottom-right pixel of the 300 by 150 client area shows the page colour only if the
        // view was resized as well.
        Assert.Equal(0x204080, Rgb(299, 149));
    }

    [Fact]
    public void MouseEventsReachThePageAndTheCursorFollowsIt()
    {
        Show(page);
        Run("take()");
        browser.Press(MouseButtons.Left, 10, 20);
        browser.Release(MouseButtons.Left, 10, 20);
        browser.MoveTo(11, 21);
        browser.Scroll(12, 22, -120);
        // 513 and 514 are WM_LBUTTONDOWN and WM_LBUTTONUP, both carrying MK_LBUTTON 1. 512 is
        // WM_MOUSEMOVE with no buttons, and the wheel delta of -120 passes through unchanged.
        Assert.Equal("mouse,513,10,20,1;mouse,514,10,20,1;mouse,512,11,21,0;wheel,12,22,-120,0", Run("take()"));
        // The cursor is read again on the next move, when kind 2 must become Cursors.Hand.
        Run("cursor = 2");
        browser.MoveTo(11, 21);
        Assert.Equal(Cursors.Hand, browser.Cursor);
    }

    [Fact]
    public void KeysAndFocusReachThePage()
    {
        Show(page);
        Run("take()");
        browser.Key(Keys.A, 'a');
        browser.FocusAndBlur();
        // 65 is the virtual key code of Keys.A and 97 is the character 'a'. Focus and blur arrive
        // in the order they happened.
        Assert.Equal("down,65,0,false;up,65,0,false;press,97,0,false;focus;blur", Run("take()"));
        foreach (Keys key in new[] { Keys.Tab, Keys.Left, Keys.Up, Keys.Right, Keys.Down })
        {
            Assert.True(browser.IsInput(key), key.ToString());
        }
        // Enter is not claimed, so it stays with the form's normal key handling.
        Assert.False(browser.IsInput(Keys.Enter));
    }

    [Fact]
    public void ThePagesTitleBecomesTheFormsText()
    {
        Show();
        browser.Url = page;
        // The title reaches the parent form's Text before the Url setter returns.
        Assert.Equal("Test page", form.Text);
    }

    [Fact]
    public void IsReadyIsFalseAfterANewUrlUntilTheDocumentIsReady()
    {
        Show(page);
        bool? readyAtTitle = null;
        // Records IsReady at the moment the title arrives, which comes before the document is
        // ready.
        form.TextChanged += (sender, e) => readyAtTitle = browser.IsReady;
        browser.Url = other;
        Assert.False(readyAtTitle);
        Assert.True(browser.IsReady);
    }

    [Fact]
    public void UrlFollowsAnInPageUrlChange()
    {
        Show(page);
        // A history change alters the URL without a load, and Url must still report it.
        Run("history.pushState(null, '', 'file:///elsewhere/next.html')");
        Assert.Equal("file:///elsewhere/next.html", browser.Url);
    }

    [Fact]
    public void ANewWindowRequestReachesTheHostOrLoadsInPlace()
    {
        Show(page);
        string asked = null;
        bool keep = true;
        SkyBrowser.SetOpenWindowsFunction handler = url =>
        {
            asked = url;
            return keep;
        };
        browser.newWindowsEvent += handler;
        Run("open('" + other + "')");
        Assert.Equal(other, asked);
        // The handler returned true, so the page was not replaced and the title stays unchanged.
        Assert.Equal("Test page", form.Text);
        keep = false;
        Run("open('" + other + "')");
        Assert.Equal("Other page", form.Text);

        browser.newWindowsEvent -= handler;
        // Loads page again, since other has no run function.
        browser.Url = page;
        Run("open('" + other + "')");
        // With no handler attached, the request also loads in place.
        Assert.Equal("Other page", form.Text);
    }

    [Fact]
    public void CallJavaScriptCallsPageFunctions()
    {
        Show(page);
        // The string overload passes one string argument and converts the number result 42 to
        // "42".
        Assert.Equal("42", browser.CallJavaScript("sum", "{\"a\":40,\"b\":2}"));
        IntPtr es = MiniBlink.wkeGlobalExec(browser.handle);
        Run("take()");
        // The handle overload calls any function value with raw argument handles, and record joins
        // them as "a,b".
        browser.CallJavaScript(MiniBlink.jsGetGlobal(es, "record"), new[] { MiniBlink.jsStringW(es, "a"), MiniBlink.jsStringW(es, "b") });
        Assert.Equal("a,b", Run("take()"));
    }

    [Fact]
    public void InvokeApiReachesTheParserWhichCanCallBack()
    {
        Show(page);
        string name = null, answer = null;
        JsFunctionProxy[] functions = null;
        browser.ApiInvokeParser = (api, proxies) =>
        {
            name = api;
            functions = proxies;
            answer = proxies[0].Call("hi");
            return "back";
        };
        // The parser's return value becomes invokeApi's result. The proxy is called while the
        // parser runs.
        Assert.Equal("back", Run("invokeApi('x', function (s) { return s + '!'; }, 5)"));
        Assert.Equal("x", name);
        // Only the function argument becomes a proxy, and the number 5 does not.
        Assert.Single(functions);
        Assert.Equal("hi!", answer);

        browser.ApiInvokeParser = null;
        // With no parser, invokeApi returns undefined.
        Assert.Equal("undefined", Run("typeof invokeApi('x')"));
    }

    [Fact]
    public void APressInTheCaptionDragsTheFormButNotInAClippedRectangle()
    {
        Show(page);
        Run("take()");
        browser.CaptionRect = new Rectangle(10, 0, 100, 20);
        browser.Press(MouseButtons.Left, 10, 0);
        browser.Press(MouseButtons.Left, 110, 20);
        browser.Press(MouseButtons.Left, 50, 21);
        // Both corners, (10, 0) and (110, 20), count as caption and so are not forwarded, which
        // shows the edges are inclusive. Only (50, 21), one row below, reaches the page.
        Assert.Equal("mouse,513,50,21,1", Run("take()"));
        browser.ClipFromCaptionRectList.Add(new Rectangle(50, 0, 10, 10));
        browser.Press(MouseButtons.Left, 60, 10);
        // (60, 10) is the clip rectangle's far corner, and it is excluded from the caption, so the
        // press is forwarded.
        Assert.Equal("mouse,513,60,10,1", Run("take()"));
    }

    [Fact]
    public void CloseBrowRemovesTheControlAndDestroysTheView()
    {
        Show(page);
        browser.CloseBrow();
        Assert.False(form.Controls.Contains(browser));
        // Closing also clears the view handle.
        Assert.Equal(IntPtr.Zero, browser.handle);
    }

    [Fact]
    public void InDesignModeNoViewIsCreated()
    {
        Show(page, new DesignSite());
        // In design mode the control creates no view, even though a Url was given.
        Assert.Equal(IntPtr.Zero, browser.handle);
    }

    [Fact]
    public void AUrlSetBeforeCreationLoadsAtCreation()
    {
        Show(page);
        // Ready as soon as Show returns, with no pumping loop.
        Assert.True(browser.IsReady);
        Assert.Equal(0x204080, Rgb(0, 0));
    }

    [Fact]
    public void RightAndMiddleButtonsSendTheirOwnMessages()
    {
        Show(page);
        Run("take()");
        browser.Press(MouseButtons.Right, 5, 5);
        browser.Release(MouseButtons.Right, 5, 5);
        browser.Press(MouseButtons.Middle, 5, 5);
        browser.Release(MouseButtons.Middle, 5, 5);
        // 516 and 517 are the right-button messages, carrying MK_RBUTTON 2. 519 and 520 are the
        // middle-button messages, carrying MK_MBUTTON 16.
        Assert.Equal("mouse,516,5,5,2;mouse,517,5,5,2;mouse,519,5,5,16;mouse,520,5,5,16", Run("take()"));
    }
}
