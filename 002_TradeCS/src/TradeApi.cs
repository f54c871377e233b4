/*
 * Declares the native Ask entry point of Trade.dll, taking the request as UTF-16.
 */
using System;
using System.Runtime.InteropServices;

namespace TradeCS
{
    internal static partial class TradeApi
    {
        [LibraryImport("Trade.dll")]
        internal static unsafe partial IntPtr Ask([MarshalAs(UnmanagedType.LPWStr)] string ask);
    }
}
