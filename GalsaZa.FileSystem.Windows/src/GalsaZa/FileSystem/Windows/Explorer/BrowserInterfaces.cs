using System;
using System.Runtime.InteropServices;

namespace GalsaZa.FileSystem.Windows.Explorer
{
    /// <summary>
    /// Source interface
    /// </summary>
    [ComVisible(true),
        InterfaceType(ComInterfaceType.InterfaceIsIDispatch),
        Guid("FE4106E0-399A-11D0-A48C-00A0C90A8F39")]
    public interface IDSHELLWINDOWSEVENTS
    {
        /// <summary>
        /// Window registered
        /// </summary>
        [DispId(200)]
        void WindowRegistered(int lCookie);

        /// <summary>
        /// Window revoked
        /// </summary>
        [DispId(201)]
        void WindowRevoked(int lCookie);
    }

    /// <summary>
    /// https://msdn.microsoft.com/en-us/library/aa768283(v=vs.85).aspx
    /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa752084(v=vs.85).aspx
    /// </summary>
    [Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface IDWEBBROWSEREVENTS2
    {
        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/aa768282(v=vs.85).aspx
        /// </summary>
        [DispId(252)]
        void NavigateComplete2(
            [MarshalAs(UnmanagedType.IDispatch)] object pDisp, ref object URL);


        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/aa768269(v=vs.85).aspx
        /// </summary>
        [DispId(259)]
        void DocumentComplete(
              [MarshalAs(UnmanagedType.IDispatch)] object pDisp, ref object URL);
    }

}
