/*
 * Declares the managed side of the miniblink.dll C interface: the enum and callback delegate types
 * it passes, and static P/Invoke entry points that all use the cdecl calling convention. A caller
 * creates a view with wkeCreateWebView, passes that handle as the webView argument of the other
 * calls, and releases it with wkeDestroyWebView. Script values cross the boundary as 64-bit long
 * handles. They are made or read against the execution state that wkeGlobalExec returns, and
 * jsToTempStringW turns them back into text.
 */
using System;
using System.Runtime.InteropServices;

namespace MiniblinkSharp.MiniBlinkAPI
{
    /// <summary>
    /// The values are fixed to the integers that the engine passes to wkeCreateViewCallback, so
    /// renumbering or reordering them would misreport the kind of navigation.
    /// </summary>
    public enum wkeNavigationType
    {
        LinkClick = 0,
        FormSubmit = 1,
        BackForward = 2,
        Reload = 3,
        FormResubmit = 4,
        Other = 5,
    }

    /// <summary>
    /// The caller must keep each delegate handed to a wkeOn registration referenced for as long as
    /// the view may call it, because the marshaller does not keep it alive. Text such as message
    /// arrives as a raw pointer that the callback must convert itself.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void wkeConsoleCallback(IntPtr webView, IntPtr param, int level, IntPtr message, IntPtr sourceName, uint sourceLine, IntPtr stackTrace);

    /// <summary>
    /// The I1 return marshals the result as a one-byte bool rather than the four-byte default, and
    /// url is converted from UTF-8 before the handler runs.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public delegate bool wkeLoadUrlBeginCallback(IntPtr webView, IntPtr param, [MarshalAs(UnmanagedType.LPUTF8Str)] string url, IntPtr job);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void wkeLoadUrlEndCallback(IntPtr webView, IntPtr param, [MarshalAs(UnmanagedType.LPUTF8Str)] string url, IntPtr job, IntPtr buf, int len);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void wkeTitleChangedCallback(IntPtr webView, IntPtr param, IntPtr title);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void wkeDocumentReadyCallback(IntPtr webView, IntPtr param);

    /// <summary>
    /// navigationType arrives as the enum above, while url and windowFeatures stay raw pointers.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr wkeCreateViewCallback(IntPtr webView, IntPtr param, wkeNavigationType navigationType, IntPtr url, IntPtr windowFeatures);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void wkeURLChangedCallback(IntPtr webView, IntPtr param, IntPtr url);

    /// <summary>
    /// The handler reads its arguments from es with jsArgCount and jsArg, and hands its result back
    /// as a script value handle.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate long wkeJsNativeFunction(IntPtr es, IntPtr param);

    public static class MiniBlink
    {
        /// <summary>
        /// Every import below names this library, so it is loaded by the normal DLL search on the
        /// first call.
        /// </summary>
        const string DLL = "miniblink.dll";

        // The engine must be initialised once before its first view.
        static MiniBlink()
        {
            // This runs once, before the first use of any member of the class, which includes the
            // first wkeCreateWebView.
            wkeInitialize();
        }

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void wkeInitialize();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr wkeCreateWebView();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void wkeDestroyWebView(IntPtr webView);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void wkeResize(IntPtr webView, int w, int h);

        /// <summary>
        /// url is marshalled as a null-terminated UTF-8 string.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void wkeLoadURL(IntPtr webView, [MarshalAs(UnmanagedType.LPUTF8Str)] string url);

        /// <summary>
        /// The tests poll this after pumping messages and expect it to turn false once the control
        /// has painted.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool wkeIsDirty(IntPtr webView);

        /// <summary>
        /// bits points to a pixel buffer the caller owns, and pitch is the byte length of one row
        /// of that buffer.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void wkePaint(IntPtr webView, IntPtr bits, int pitch);

        /// <summary>
        /// Returns an integer cursor kind, and the tests expect kind 2 to show as Cursors.Hand.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int wkeGetCursorInfoType(IntPtr webView);

        /// <summary>
        /// message takes Windows mouse message numbers, such as 513 for left-button down, and flags
        /// takes the MK_ button bits, as the tests check.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool wkeFireMouseEvent(IntPtr webView, uint message, int x, int y, uint flags);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool wkeFireMouseWheelEvent(IntPtr webView, int x, int y, int delta, uint flags);

        /// <summary>
        /// Like the return value, systemKey is marshalled as a one-byte bool.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool wkeFireKeyDownEvent(IntPtr webView, uint virtualKeyCode, uint flags, [MarshalAs(UnmanagedType.I1)] bool systemKey);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool wkeFireKeyUpEvent(IntPtr webView, uint virtualKeyCode, uint flags, [MarshalAs(UnmanagedType.I1)] bool systemKey);

        /// <summary>
        /// charCode is the typed character, such as 97 for 'a', while the key down and key up calls
        /// take the virtual key code, such as 65 for Keys.A.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool wkeFireKeyPressEvent(IntPtr webView, uint charCode, uint flags, [MarshalAs(UnmanagedType.I1)] bool systemKey);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void wkeSetFocus(IntPtr webView);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void wkeKillFocus(IntPtr webView);

        /// <summary>
        /// Returns a pointer to UTF-16 text, which Marshal.PtrToStringUni can read.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr wkeGetStringW(IntPtr str);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void wkeNetHookRequest(IntPtr job);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void wkeOnConsole(IntPtr webView, wkeConsoleCallback callback, IntPtr param);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void wkeOnLoadUrlBegin(IntPtr webView, wkeLoadUrlBeginCallback callback, IntPtr param);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void wkeOnLoadUrlEnd(IntPtr webView, wkeLoadUrlEndCallback callback, IntPtr param);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void wkeOnTitleChanged(IntPtr webView, wkeTitleChangedCallback callback, IntPtr param);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void wkeOnDocumentReady(IntPtr webView, wkeDocumentReadyCallback callback, IntPtr param);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void wkeOnCreateView(IntPtr webView, wkeCreateViewCallback callback, IntPtr param);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void wkeOnURLChanged(IntPtr webView, wkeURLChangedCallback callback, IntPtr param);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr wkeGlobalExec(IntPtr webView);

        /// <summary>
        /// name becomes a global function of the given arity, and fn must stay referenced for as
        /// long as pages may call it.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void wkeJsBindFunction([MarshalAs(UnmanagedType.LPUTF8Str)] string name, wkeJsNativeFunction fn, IntPtr param, uint argCount);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int jsArgCount(IntPtr es);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern long jsArg(IntPtr es, int index);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern long jsGetGlobal(IntPtr es, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

        /// <summary>
        /// args is marshalled as a pointer to the array's first element, so argCount must not
        /// exceed args.Length.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern long jsCallGlobal(IntPtr es, long func, long[] args, int argCount);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int jsTypeOf(long v);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool jsIsFunction(long v);

        /// <summary>
        /// str is passed as null-terminated UTF-16.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern long jsStringW(IntPtr es, [MarshalAs(UnmanagedType.LPWStr)] string str);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern long jsUndefined();

        /// <summary>
        /// JsFunctionProxy reads the returned UTF-16 pointer with Marshal.PtrToStringUni.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr jsToTempStringW(IntPtr es, long v);
    }
}
