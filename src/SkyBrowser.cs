/*
 * Hosts a MiniBlink web view inside a Windows Forms control. The view is created natively in
 * OnCreateControl and rendered off-screen into an unmanaged pixel buffer. OnPaint copies that
 * buffer to the control whenever a 25 ms timer finds the view dirty. Mouse, wheel, key and focus
 * events are forwarded through the handle field, which is IntPtr.Zero until creation and after
 * disposal, so each forwarder checks it first. Pages reach managed code through a global invokeApi
 * function routed to ApiInvokeParser, managed code reaches pages through CallJavaScript, and
 * native callbacks keep url, IsReady and the form title in step with the page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using MiniblinkSharp.MiniBlinkAPI;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;

namespace MiniblinkSharp.SkyBrowserAPI
{
    public class SkyBrowser : Control
    {
        #region Static
        /// <summary>
        /// Both imports are used only by OnMouseDown, when a press lands inside CaptionRect but
        /// outside every rectangle of ClipFromCaptionRectList.
        /// </summary>
        [DllImport("User32.DLL")]
        private static extern bool ReleaseCapture();
        [DllImport("User32.DLL")]
        private static extern int SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        #endregion

        #region Field
        /// <summary>
        /// Native web view pointer; IntPtr.Zero means it is not yet created by OnCreateControl or
        /// was already destroyed in Dispose.
        /// </summary>
        public IntPtr handle;
        private Timer timer;
        private string url;
        /// <summary>
        /// Unmanaged pixel buffer that wkePaint fills; OnPaint sizes it to match oldSize and
        /// Dispose frees it.
        /// </summary>
        private IntPtr bits;
        private Size oldSize;

        /// <summary>
        /// Each delegate handed to native code is held in a field so it stays reachable while the
        /// native side may still call it; a delegate referenced only by a local could be collected
        /// and leave a dangling callback.
        /// </summary>
        private wkeURLChangedCallback urlChangedCallback;
        private wkeJsNativeFunction InvokeApi;
        private wkeLoadUrlBeginCallback loadUrlBeginCallback;
        private wkeLoadUrlEndCallback loadUrlEndCallback;
        private wkeConsoleCallback consoleCallback;
        private wkeTitleChangedCallback titleChangedCallback;
        private wkeDocumentReadyCallback documentReadyCallback;
        private wkeCreateViewCallback createViewCallback;
        private Rectangle captionRect;
        /// <summary>
        /// Rectangles inside CaptionRect where a press goes to the page instead of taking the
        /// caption path in OnMouseDown. The reference is readonly, so callers add and remove items
        /// but cannot replace the list.
        /// </summary>
        public readonly List<Rectangle> ClipFromCaptionRectList;
        private bool isExit;
        #endregion

        #region Property

        /// <summary>
        /// Area in control coordinates where a mouse press takes the caption path; because
        /// OnMouseDown tests edges inclusively, the default empty rectangle still matches a press
        /// exactly at (0, 0).
        /// </summary>
        public Rectangle CaptionRect
        {
            get
            {
                return captionRect;
            }
            set
            {
                captionRect = value;
            }
        }

        Func<string, JsFunctionProxy[], string> apiInvokeParser;
        /// <summary>
        /// Called from the page's invokeApi with the API name and the function arguments wrapped as
        /// proxies; its string becomes the JavaScript return value, and while it is null invokeApi
        /// returns undefined.
        /// </summary>
        public Func<string, JsFunctionProxy[], string> ApiInvokeParser
        {
            get
            {
                return apiInvokeParser;
            }
            set
            {
                apiInvokeParser = value;
            }
        }

        /// <summary>
        /// Set false by each Url assignment and true by the document-ready callback, so it tells
        /// whether the most recently requested page has finished its document.
        /// </summary>
        public bool IsReady = false;
        #endregion

        #region Constructor

        public SkyBrowser()
        {
            //初始化定时器
            handle = IntPtr.Zero;
            url = string.Empty;
            bits = IntPtr.Zero;
            ClipFromCaptionRectList = new List<Rectangle>();
            //打开DoubleBuffered
            timer = new Timer();
            // The timer polls wkeIsDirty every 25 ms, about 40 times a second; it is started only
            // in OnCreateControl, so nothing polls before the view exists or in the designer.
            timer.Interval = 25;
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
        }

        #endregion

        #region Public Method

        /// <summary>
        /// Detaches from Parent before disposing, and disposing frees the buffer, the timer and the
        /// native view.
        /// </summary>
        public void CloseBrow()
        {
            Parent.Controls.Remove(this);
            Dispose(true);
        }

        /// <summary>
        /// Looks the name up among the page's globals, calls it with the json text as its one
        /// string argument, and returns the result converted to a string.
        /// </summary>
        public string CallJavaScript(string function, string json)
        {
            IntPtr es = MiniBlink.wkeGlobalExec(handle);

            long fv = MiniBlink.jsGetGlobal(es, function);

            MiniBlink.jsTypeOf(fv);
            // A name that is no global function is not called, and gives null.
            if (!MiniBlink.jsIsFunction(fv))
            {
                return null;
            }

            long ret = MiniBlink.jsCallGlobal(es, fv, new long[] { MiniBlink.jsStringW(es, json) }, 1);

            // PtrToStringUni makes a managed string from the engine's temporary string before
            // returning it.
            return Marshal.PtrToStringUni(MiniBlink.jsToTempStringW(es, ret));
        }

        /// <summary>
        /// Calls a function value obtained earlier, passing every element of args in order, and
        /// returns the raw result value without converting it.
        /// </summary>
        public long CallJavaScript(long fv, long[] args)
        {
            IntPtr es = MiniBlink.wkeGlobalExec(handle);

            long ret = MiniBlink.jsCallGlobal(es, fv, args, args.Length);

            return ret;
        }

        /// <summary>
        /// Handler for new-window requests; returning true means the handler took the URL and this
        /// view does not load it.
        /// </summary>
        public delegate bool SetOpenWindowsFunction(string url);
        public event SetOpenWindowsFunction newWindowsEvent;

        public void OpenUrl(string url)
        {
            Url = url;
        }

        #endregion

        #region OnCreateControl

        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            // Outside design mode the native view is created and wired here; in the designer
            // handle stays zero, so painting falls back to the base control and no input is
            // forwarded.
            if (!this.DesignMode)
            {
                timer.Tick += new EventHandler(Timer_Tick);

                timer.Start();

                handle = MiniBlink.wkeCreateWebView();

                consoleCallback = (webView, param, level, message, sourceName, sourceLine, stackTrace) =>
                {
                    _ = Marshal.PtrToStringUni(MiniBlink.wkeGetStringW(sourceName));
                    _ = Marshal.PtrToStringUni(MiniBlink.wkeGetStringW(message));
                };

                // The console callback converts source and message to strings and discards them,
                // so page console output has no effect in managed code.
                MiniBlink.wkeOnConsole(handle, consoleCallback, IntPtr.Zero);

                //JS调用函数
                InvokeApi = (es, param) =>
                {
                    // invokeApi(name, ...): each further argument that is a function is handed to
                    // the parser, which can call it back; the parser's string returns to the page.
                    string api = Marshal.PtrToStringUni(MiniBlink.jsToTempStringW(es, MiniBlink.jsArg(es, 0)));
                    List<JsFunctionProxy> functions = new List<JsFunctionProxy>();
                    // The loop starts at 1 because argument 0 is the API name; arguments that are
                    // not functions are dropped, so the parser sees only the callable ones, in
                    // their original order.
                    for (int i = 1; i < MiniBlink.jsArgCount(es); i++)
                    {
                        long arg = MiniBlink.jsArg(es, i);
                        if (MiniBlink.jsIsFunction(arg))
                        {
                            functions.Add(new JsFunctionProxy(this, arg));
                        }
                    }
                    if (apiInvokeParser == null)
                    {
                        return MiniBlink.jsUndefined();
                    }
                    return MiniBlink.jsStringW(es, apiInvokeParser(api, functions.ToArray()));
                };
                // The binding is made by name alone, without the view handle.
                MiniBlink.wkeJsBindFunction("invokeApi", InvokeApi, IntPtr.Zero, 1);
                loadUrlEndCallback = (webView, param, url, job, buf, len) => { };
                MiniBlink.wkeOnLoadUrlEnd(handle, loadUrlEndCallback, IntPtr.Zero);
                // Each request job is passed to wkeNetHookRequest and false is returned; the end
                // callback registered above has an empty body, so no managed code sees the
                // response data.
                loadUrlBeginCallback = (webView, param, url, job) =>
                {
                    MiniBlink.wkeNetHookRequest(job);
                    return false;
                };
                MiniBlink.wkeOnLoadUrlBegin(handle, loadUrlBeginCallback, IntPtr.Zero);
                titleChangedCallback = new wkeTitleChangedCallback(WkeTitleChangedCallback);
                MiniBlink.wkeOnTitleChanged(handle, titleChangedCallback, IntPtr.Zero);
                documentReadyCallback = new wkeDocumentReadyCallback(WkeDocumentReadyCallback);
                MiniBlink.wkeOnDocumentReady(handle, documentReadyCallback, IntPtr.Zero);
                createViewCallback = new wkeCreateViewCallback(WkeCreateViewCallback);
                MiniBlink.wkeOnCreateView(handle, createViewCallback, IntPtr.Zero);
                urlChangedCallback = new wkeURLChangedCallback(WkeURLChangedCallback);
                MiniBlink.wkeOnURLChanged(handle, urlChangedCallback, IntPtr.Zero);

                // Sizes the view to the control before the first load, so the page lays out at the
                // current size.
                MiniBlink.wkeResize(handle, this.Width, this.Height);

                // Reassigns the stored url, so a value that the setter could only store before the
                // handle existed is now loaded; an empty url is passed to wkeLoadURL as well.
                Url = url;
            }
        }

        #endregion

        #region CallBack
        //Timer刷新界面
        private void Timer_Tick(object sender, EventArgs e)
        {
            // Only a dirty view causes Invalidate, so an idle page costs one native check per tick
            // and no repaint.
            if (handle != IntPtr.Zero && MiniBlink.wkeIsDirty(handle))
            {
                Invalidate();
            }
        }

        #endregion
        #region Property

        [Description("获取或者设置网页URL")]
        [DefaultValue("")]
        public string Url
        {
            get
            {
                return url;
            }
            set
            {
                // Reset before the load, so IsReady cannot report the previous page as ready.
                this.IsReady = false;
                url = value;
                // Without a view the value is only stored; OnCreateControl loads it later.
                if (handle != IntPtr.Zero)
                {
                    MiniBlink.wkeLoadURL(handle, url);
                }
            }
        }
        #endregion
        #region OnPaint

        protected override void OnPaint(PaintEventArgs e)
        {
            if (handle != IntPtr.Zero)
            {
                // 检查图像空间是否已经空了或者尺寸变动了  
                if (bits == IntPtr.Zero || oldSize != Size)
                {
                    //bit有改变.释放内存,重新分配  
                    if (bits != IntPtr.Zero)
                        Marshal.FreeHGlobal(bits);
                    //重新设置新尺寸  
                    oldSize = Size;
                    // Four bytes per pixel match the 32-bit format below; for example, an 800×600
                    // control takes 1,920,000 bytes. The buffer is replaced only when it is
                    // missing or Size differs from oldSize, so steady repaints reuse it.
                    bits = Marshal.AllocHGlobal(Width * Height * 4);
                }
                MiniBlink.wkePaint(handle, bits, 0);
                // The bitmap wraps bits with a stride of Width * 4 and is disposed right after
                // drawing, while bits itself stays owned by the control.
                using (Bitmap bitmap = new Bitmap(Width, Height, Width * 4, PixelFormat.Format32bppPArgb, bits))
                    e.Graphics.DrawImage(bitmap, 0, 0);
                // The cursor is refreshed after each paint as well as on each mouse move, so a
                // cursor the page changes without mouse movement still shows.
                SetCursors();
            }
            else
            {
                base.OnPaint(e);
            }
            if (DesignMode)
            {
                // In the designer a label and a one-pixel border are drawn; Width - 1 and Height -
                // 1 keep the right and bottom edges inside the control.
                e.Graphics.DrawString("待检查", Font, Brushes.Red, new Point(0));
                e.Graphics.DrawRectangle(Pens.Black, new Rectangle(0, 0, Width - 1, Height - 1));
            }
        }

        /// <summary>
        /// Reads the native cursor type and maps it to a WinForms cursor.
        /// </summary>
        private void SetCursors()
        {
            Console.WriteLine("cursorInfoType   -  " + MiniBlink.wkeGetCursorInfoType(handle));
            // Column and row resize and any value outside the enum all end in the default arrow,
            // while both compound diagonal types map to SizeAll.
            switch ((WkeCursorInfo)MiniBlink.wkeGetCursorInfoType(handle))
            {
                case WkeCursorInfo.WkeCursorInfoPointer:
                    Cursor = Cursors.Default;
                    break;
                case WkeCursorInfo.WkeCursorInfoCross:
                    Cursor = Cursors.Cross;
                    break;
                case WkeCursorInfo.WkeCursorInfoHand:
                    Cursor = Cursors.Hand;
                    break;
                case WkeCursorInfo.WkeCursorInfoIBeam:
                    Cursor = Cursors.IBeam;
                    break;
                case WkeCursorInfo.WkeCursorInfoWait:
                    Cursor = Cursors.WaitCursor;
                    break;
                case WkeCursorInfo.WkeCursorInfoHelp:
                    Cursor = Cursors.Help;
                    break;
                case WkeCursorInfo.WkeCursorInfoEastResize:
                    Cursor = Cursors.SizeWE;
                    break;
                case WkeCursorInfo.WkeCursorInfoNorthResize:
                    Cursor = Cursors.SizeNS;
                    break;
                case WkeCursorInfo.WkeCursorInfoNorthEastResize:
                    Cursor = Cursors.SizeNESW;
                    break;
                case WkeCursorInfo.WkeCursorInfoNorthWestResize:
                    Cursor = Cursors.SizeNWSE;
                    break;
                case WkeCursorInfo.WkeCursorInfoSouthResize:
                    Cursor = Cursors.SizeNS;
                    break;
                case WkeCursorInfo.WkeCursorInfoSouthEastResize:
                    Cursor = Cursors.SizeNWSE;
                    break;
                case WkeCursorInfo.WkeCursorInfoSouthWestResize:
                    Cursor = Cursors.SizeNESW;
                    break;
                case WkeCursorInfo.WkeCursorInfoWestResize:
                    Cursor = Cursors.SizeWE;
                    break;
                case WkeCursorInfo.WkeCursorInfoNorthSouthResize:
                    Cursor = Cursors.SizeNS;
                    break;
                case WkeCursorInfo.WkeCursorInfoEastWestResize:
                    Cursor = Cursors.SizeWE;
                    break;
                case WkeCursorInfo.WkeCursorInfoNorthEastSouthWestResize:
                    Cursor = Cursors.SizeAll;
                    break;
                case WkeCursorInfo.WkeCursorInfoNorthWestSouthEastResize:
                    Cursor = Cursors.SizeAll;
                    break;
                case WkeCursorInfo.WkeCursorInfoColumnResize:
                    Cursor = Cursors.Default;
                    break;
                case WkeCursorInfo.WkeCursorInfoRowResize:
                    Cursor = Cursors.Default;
                    break;
                default:
                    Cursor = Cursors.Default;
                    break;
            }
        }

        /// <summary>
        /// Values mirror the integer wkeGetCursorInfoType returns; renumbering a member changes
        /// which cursor a given native value selects.
        /// </summary>
        enum WkeCursorInfo  {
            WkeCursorInfoPointer = 0,
            WkeCursorInfoCross=1,
            WkeCursorInfoHand = 2,
            WkeCursorInfoIBeam = 3,
            WkeCursorInfoWait = 4,
            WkeCursorInfoHelp = 5,
            WkeCursorInfoEastResize=6,
            WkeCursorInfoNorthResize= 7,
            WkeCursorInfoNorthEastResize= 8,
            WkeCursorInfoNorthWestResize= 9,
            WkeCursorInfoSouthResize= 10,
            WkeCursorInfoSouthEastResize=11,
            WkeCursorInfoSouthWestResize=12,
            WkeCursorInfoWestResize=13,
            WkeCursorInfoNorthSouthResize=14,
            WkeCursorInfoEastWestResize=15,
            WkeCursorInfoNorthEastSouthWestResize=16,
            WkeCursorInfoNorthWestSouthEastResize=17,
            WkeCursorInfoColumnResize=18,
            WkeCursorInfoRowResize=19,
        }

        #endregion

        #region OnSizeChanged

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            //repaint
            if (handle != IntPtr.Zero)
            {
                // The native view is resized before Invalidate, so the next OnPaint reallocates
                // bits for the new size and paints the view at that size.
                MiniBlink.wkeResize(handle, Width, Height);

                Invalidate();
            }
        }

        #endregion

        #region OnMouseWheel

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Button and modifier flags from GetMouseFlags accompany the wheel delta.
            uint uFlags = GetMouseFlags(e);
            if (handle != IntPtr.Zero)
            {
                MiniBlink.wkeFireMouseWheelEvent(handle, e.X, e.Y, e.Delta, uFlags);
            }
        }
        #endregion

        #region OnMouseDown

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Inclusive on all four edges, so with CaptionRect (0, 0, 100, 30) a press at (100,
            // 30) still counts as inside.
            if (e.Y >= CaptionRect.Y && e.X >= CaptionRect.X && e.X <= CaptionRect.X + CaptionRect.Width && e.Y <= CaptionRect.Y + CaptionRect.Height)
            {
                bool dragForm = true;
                // Any matching rectangle clears dragForm, and later rectangles cannot set it back.
                foreach (Rectangle rectangle in ClipFromCaptionRectList)
                {
                    bool inClipRect = e.X >= rectangle.X && e.X <= rectangle.Width + rectangle.X && e.Y >= rectangle.Y && e.Y <= rectangle.Height + rectangle.Y;
                    if (inClipRect)
                    {
                        dragForm = false;
                    }
                }
                if (dragForm)
                {
                    // When no exclusion matched, capture is released and a message is sent to the
                    // parent window's handle; the return means the page never sees this press.
                    ReleaseCapture();
                    SendMessage(Parent.Handle, 274U, 61458, 0);
                    return;
                }
            }
            uint message;
            // Each button maps to its own message code, and wkeFireMouseEvent receives 0 for any
            // other button, such as XButton1.
            if (e.Button == MouseButtons.Left)
            {
                message = 513u;
            }
            else if (e.Button == MouseButtons.Middle)
            {
                message = 519u;
            }
            else if (e.Button == MouseButtons.Right)
            {
                message = 516u;
            }
            else
            {
                message = 0u;
            }
            uint uFlags = GetMouseFlags(e);
            if (handle != IntPtr.Zero)
            {
                //鼠标点击事件。
                MiniBlink.wkeFireMouseEvent(handle, message, e.X, e.Y, uFlags);
            }
        }

        #endregion

        #region OnMouseUp

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Stays 0 for buttons other than left, middle and right, as in OnMouseDown.
            uint message = 0u;
            if (e.Button == MouseButtons.Left)
            {
                message = 514u;
            }
            else if (e.Button == MouseButtons.Middle)
            {
                message = 520u;
            }
            else if (e.Button == MouseButtons.Right)
            {
                message = 517u;
            }

            uint uFlags = GetMouseFlags(e);
            if (handle != IntPtr.Zero)
            {
                // Any exception from the native call is caught and ignored, so it does not
                // propagate out of the mouse-up handler.
                try
                {
                    MiniBlink.wkeFireMouseEvent(handle, message, e.X, e.Y, uFlags);
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion

        #region OnMouseMove

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The cursor is read before the move is forwarded, so it reflects the page state from
            // the previous event.
            SetCursors();
            uint message = 0;
            if (handle != IntPtr.Zero)
            {
                message = 512u;
                uint uFlags = GetMouseFlags(e);
                MiniBlink.wkeFireMouseEvent(handle, message, e.X, e.Y, uFlags);
            }
        }

        #endregion

        #region OnKeyDown

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (handle != IntPtr.Zero)
            {
                // KeyValue carries the key code without modifiers; flags go as 0 and system key as
                // false, so modifier state is not sent with the key.
                MiniBlink.wkeFireKeyDownEvent(handle, (uint)e.KeyValue, 0u, false);
            }
        }

        #endregion

        #region OnKeyPress

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (handle != IntPtr.Zero)
            {
                // Handled stops further WinForms processing of the character once the view has it.
                e.Handled = true;
                //必须调用void wkeFireKeyPressEvent(wkeWebView webView, unsigned int charCode, unsigned int flags, bool isSystemKey);
                //否则中文无法输入.isSystemKey 传false.charCode是char类型.传e.KeyChar
                MiniBlink.wkeFireKeyPressEvent(handle, e.KeyChar, 0u, false);
            }
        }

        #endregion

        #region OnMouseHover

        protected override void OnMouseHover(EventArgs e)
        {
            base.OnMouseHover(e);
        }

        #endregion

        #region OnMouseLeave

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
        }

        #endregion

        #region OnKeyUp

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (handle != IntPtr.Zero)
            {
                //wkeFireKeyUpEvent
                MiniBlink.wkeFireKeyUpEvent(handle, (uint)e.KeyValue, 0u, false);
            }
        }

        #endregion

        #region OnGotFocus

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            if (handle != IntPtr.Zero)
            {
                MiniBlink.wkeSetFocus(handle);
            }
        }

        #endregion

        #region OnLostFocus

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            if (handle != IntPtr.Zero)
            {
                MiniBlink.wkeKillFocus(handle);
            }
        }

        #endregion

        #region OnPreViewKeyDown

        protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            Keys keyCode = e.KeyCode;
            // Tab and the four arrow keys, a contiguous run from Left to Down, are marked as input
            // keys so they reach OnKeyDown instead of moving focus between controls.
            if (keyCode == Keys.Tab || (keyCode >= Keys.Left && keyCode <= Keys.Down))
            {
                e.IsInputKey = true;
            }
        }

        #endregion

        #region GetMouseFlags

        /// <summary>
        /// Builds the flag word the native mouse calls take. For example, a right press with
        /// Control and Shift held gives 2 | 8 | 4 = 14, and a left press with no modifiers gives 1.
        /// </summary>
        private static uint GetMouseFlags(MouseEventArgs e)
        {
            uint flags = 0u;
            //wkeMouseFlags
            if (e.Button == MouseButtons.Left)
            {
                flags = 1u;
            }
            else if (e.Button == MouseButtons.Right)
            {
                flags |= 2u;
            }
            else if (e.Button == MouseButtons.Middle)
            {
                flags |= 16u;
            }
            // Modifier state is read live from Control.ModifierKeys, not from e, so it reflects
            // the keyboard when the handler runs.
            if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
            {
                flags |= 8u;
            }
            if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
            {
                flags |= 4u;
            }
            return flags;
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Runs base disposal first, then frees bits, disposes the timer and destroys the view,
        /// zeroing each pointer so a second call skips what was already released; on any exception
        /// handle is zeroed so other members stop using the view.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            isExit = true;
            try
            {
                base.Dispose(disposing);
                if (bits != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(bits);
                    bits = IntPtr.Zero;
                }
                timer.Dispose();
                if (handle != IntPtr.Zero)
                {
                    MiniBlink.wkeDestroyWebView(handle);
                    handle = IntPtr.Zero;
                }
            }
            catch (Exception)
            {
                handle = IntPtr.Zero;
            }
        }

        #endregion

        #region WkeTitleChangedCallback
        void WkeTitleChangedCallback(IntPtr webView, IntPtr param, IntPtr title)
        {
            // Only a control placed on a form changes a title; otherwise the new title is ignored.
            Form form = this.FindForm();
            if (form != null)
            {
                form.Text = Marshal.PtrToStringUni(MiniBlink.wkeGetStringW(title));
            }
        }

        #endregion

        #region WkeDocumentReadyCallback

        void WkeDocumentReadyCallback(IntPtr webView, IntPtr param)
        {
            // Stays true until the next Url assignment.
            IsReady = true;
        }

        #endregion

        #region WkeCreateViewCallback

        IntPtr WkeCreateViewCallback(IntPtr webView, IntPtr param, wkeNavigationType navigationType, IntPtr url, IntPtr windowFeatures)
        {
            // The requested URL goes to the url field only when it loads in this view.
            string newUrl = Marshal.PtrToStringUni(MiniBlink.wkeGetStringW(url));

            // If the handler returns false, the URL loads in this view just as when no handler is
            // attached; IntPtr.Zero is returned on every path.
            if (newWindowsEvent != null)
            {
                if (this.newWindowsEvent(newUrl))
                {
                    return IntPtr.Zero;
                }
                Url = newUrl;
                return IntPtr.Zero;
            }
            else
            {
                Url = newUrl;
                return IntPtr.Zero;
            }
        }

        #endregion

        #region WkeURLChangedCallback

        void WkeURLChangedCallback(IntPtr webView, IntPtr param, IntPtr urlString)
        {
            // Writes the field, not the Url property, so navigation inside the page updates Url
            // without reloading or resetting IsReady.
            url = Marshal.PtrToStringUni(MiniBlink.wkeGetStringW(urlString));
        }

        #endregion
    }
}
