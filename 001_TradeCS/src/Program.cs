/*
 * Sends text requests through TradeDll.DllAsk and prints the JSON replies to the console. Main
 * places one fixed buy order, optionally cancels an order named by two command-line arguments,
 * then runs four queries in turn. Every request goes through DoAsk, which parses the reply, and
 * each caller must dispose the JsonDocument it returns.
 */
using System.Text.Json;
using System.Threading.Tasks;
using static System.Console;

namespace TradeCS;

class Program
{
	/// <summary>
	/// Channel is passed as the first argument of every DllAsk call.
	/// </summary>
	public static int Channel, m_quit;
	public static string? m_quanS;
	static async Task Main(string[] args)
	{
		await Buy();
		// Exactly two arguments are taken as the field name and value that identify the order to
		// cancel.
		if (args.Length == 2)
		{
			Cancel(args[0], args[1]);
		}
		await CxZiJin();
		await CxWeiTuo();
		await CxChengJiao();
		await CxChiCang();
	}
	/// <summary>
	/// On an error reply it prints the request and error and leaves document null, so callers
	/// dispose with ?. instead. Otherwise the reply must be a JSON array, or GetArrayLength throws,
	/// and the result is true only for a non-empty array.
	/// </summary>
	public static bool DoAsk(in string ask, out string err, out string json, out JsonDocument document, out JsonElement root, out int count)
	{
		TradeDll.DllAsk(Channel, ask, out err, out json);
		if (err.Length > 0)
		{
			WriteLine(ask); WriteLine(err);
			document = default;
			root = default;
			count = default;
			return false;
		}

		document = JsonDocument.Parse(json);
		root = document.RootElement;
		count = root.GetArrayLength();
		return count > 0;
	}
	public static async Task CxZiJin()
	{
		DoAsk("查询,资金", out string err, out _, out var document, out var root, out int count);
		// count stays 0 on an error, so errors and empty arrays both end here; for an empty array
		// err is empty and a blank line prints.
		if (count <= 0)
		{
			WriteLine(err);
			document?.Dispose();
			return;
		}

		foreach (var element in root.EnumerateArray())
		{
			WriteLine($"查询资金 {element}");
		}

		document.Dispose();
	}
	public static async Task CxWeiTuo()
	{
		DoAsk("查询,当日委托", out string err, out _, out var document, out var root, out int count);
		if (count <= 0)
		{
			WriteLine(err);
			document?.Dispose();
			return;
		}

		foreach (var element in root.EnumerateArray())
		{
			WriteLine($"查询当日委托 {element}");
		}

		document.Dispose();
	}
	public static async Task CxChengJiao()
	{
		DoAsk("查询,当日成交", out string err, out _, out var document, out var root, out int count);
		if (count <= 0)
		{
			WriteLine(err);
			document?.Dispose();
			return;
		}

		foreach (var element in root.EnumerateArray())
		{
			WriteLine($"查询当日成交 {element}");
		}

		document.Dispose();
	}
	public static async Task CxChiCang()
	{
		DoAsk("查询,股东代码", out string err, out string json, out var document, out var root, out int count);
		if (count <= 0)
		{
			WriteLine(err);
			document?.Dispose();
			return;
		}

		// The holder codes stand in the first element of the reply array.
		root = root[0].GetProperty("股东代码");
		// count2 totals position rows over all holder codes; for example, replies with 2 and 3
		// rows print 5.
		int count2 = 0;
		foreach (var element in root.EnumerateArray())
		{
			DoAsk($"查询,仓位 股东代码={element.GetString()}", out err, out string json2, out var document2, out var root2, out int count3);
			if (count3 <= 0)
			{
				WriteLine(err);
				document2?.Dispose();
				continue;
			}

			root2 = root2[0].GetProperty("仓位");
			// count is reused here for the row count of this holder code's array.
			if ((count = root2.GetArrayLength()) <= 0)
			{
				document2.Dispose();
				continue;
			}
			count2 += count;

			foreach (var element2 in root2.EnumerateArray())
			{
				WriteLine($"查询仓位 {element2}");
			}

			document2.Dispose();
		}
		WriteLine($"{count2}");
		document.Dispose();
	}
	public static async Task Buy()
	{
		// The request is the action word followed by comma-separated key=value pairs.
		string ask = "买入,";
		ask += $"市场=上海,";
		ask += $"代码=600000,";
		ask += $"股票=浦发银行,";
		ask += $"价格=10,";
		ask += $"份数=100,";
		ask += $"时间=2";

		m_quanS = null;
		DoAsk(ask, out string err, out string json, out var document, out var root, out int count);
		if (count <= 0)
		{
			WriteLine(err);
		}
		document?.Dispose();
	}
	public static bool Cancel(string label, string heTong)
	{
		string ask = $"撤单,{label}={heTong},证券类别=股票";
		DoAsk(ask, out string err, out string json, out var document, out var root, out int count);
		if (count <= 0)
		{
			WriteLine(err);
			document?.Dispose();
			return false;
		}

		JsonElement element;
		int failCount = 0;
		// Fails when the first element's field is absent, not an Int32, or greater than zero.
		if (!root[0].TryGetProperty("失败数量", out element) || !element.TryGetInt32(out failCount) || failCount > 0)
		{
			// element stays default when the field is missing, so the failure count prints only
			// when the field holds a number.
			if (element.ValueKind == JsonValueKind.Number)
			{
				WriteLine($"撤单失败数量={failCount}");
			}
			WriteLine($"信用撤单 {ask} ({json})");
			document.Dispose();
			return false;
		}
		document.Dispose();
		return true;
	}
}
