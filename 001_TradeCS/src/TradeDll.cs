using System.Runtime.InteropServices;

namespace TradeCS;

internal static partial class TradeDll
{
	/// <summary>
	/// Sends one request over a channel to the native library. err is empty on success, else the
	/// reason; json is the reply, a JSON array.
	/// </summary>
	[LibraryImport("Trade.dll", StringMarshalling = StringMarshalling.Utf16)]
	internal static partial void DllAsk(int channel, string ask, out string err, out string json);
}
