/*
 * Runs a console trading client over a native request interface: every operation is a query string
 * passed to TradeApi.Ask through DoAsk, which returns the reply as parsed JSON. Main logs in twice
 * and prints shareholder details. It then starts five background loops that poll funds, orders,
 * trades and positions and keep placing buy orders, while the console thread forwards typed
 * requests. The loops share Channel, which is appended to their requests, and the m_quit flag,
 * which stops them once it is set nonzero. On exit Main sends the quit request and waits for all
 * loops to end.
 */
using System;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace TradeCS
{
    class Program
    {
        /// <summary>
        /// Channel number appended as 通道 to every request built in code; typed console commands are
        /// sent as entered, without it.
        /// </summary>
        public static int Channel = 0;
        /// <summary>
        /// Shared stop flag: 0 keeps the polling and buying loops running; Main sets it to 1 on the
        /// p command and again before exiting.
        /// </summary>
        public static int m_quit = 0;
        public static string m_quanS = "模拟炒股";

        /// <summary>
        /// Returns an already completed task only after every worker has returned, so the process
        /// stays up until the loops have stopped.
        /// </summary>
        static Task Main(string[] args)
        {
            int count = 0;
            string gdh = "";
            string err = "";
            string json = "";
            string haoShi = "";

            JsonElement result;
            JsonDocument document;
            JsonElement root;

            // Empty object so the locals are assigned before the first call; DoAsk replaces them
            // on every request.
            document = JsonDocument.Parse("{}");
            root = document.RootElement;

            // 登录
            string ask = "认证?请求=登录&模块=下单&账号=YOUR_ACCOUNT&密码=YOUR_PASSWORD&自动升级=稳定版&通道=" + Channel;
            // Authentication login comes first; a failure is printed and execution still continues
            // to the broker login.
            bool ok = DoAsk(in ask, out err, out json, out document, out root, out count);
            if (!ok) { Console.WriteLine(err); }
            else Console.WriteLine(json);

            // 模拟股票登录
            m_quanS = "模拟炒股";
            // Logs into the simulated broker account on the order module; this runs before any
            // worker starts, so their queries always follow both logins.
            ask = "下单?请求=登录&模块=小花&信用=0&券商=模拟炒股&账号=demo_user&密码=YOUR_PASSWORD&通道=" + Channel;
            ok = DoAsk(in ask, out err, out json, out document, out root, out count);
            if (!ok) { Console.WriteLine(err); }
            else Console.WriteLine(json);
            // The reply's 耗时 value is kept as text and printed next to the results.
            if (ok && root.TryGetProperty("耗时", out result))
            {
                haoShi = $"{result}";
            }
            // 查询股东信息
            if (ok && root.TryGetProperty("数据", out result))
            {
                // Reads columns 0, 1 and 7 of the first data row, so the reply needs at least one
                // row with 8 columns.
                var item = result[0];
                item = item[0];
                string sh = $"{item}";
                item = result[0];
                item = item[1];
                string sz = $"{item}";
                item = result[0];
                item = item[7];
                string gd = $"{item}";
                for (int x = 0; x < result.GetArrayLength(); ++x)
                {
                    var item1 = result[x];
                    for (int y = 0; y < item1.GetArrayLength(); ++y)
                    {
                        item = item1[y];
                        gdh = $"{item}";
                    }
                }
                Console.WriteLine($"股东信息：[{sh}, {sz}, {gd}], 耗时: {haoShi}");
            }

            // 循环输入命令
            var taskList = new System.Collections.Generic.List<Task>();
            // Each worker runs on the thread pool; none awaits anything inside its loop, so each
            // holds a pool thread until it leaves that loop.
            taskList.Add(Task.Run(CxZiJin));
            taskList.Add(Task.Run(CxWeiTuo));
            taskList.Add(Task.Run(CxChengJiao));
            taskList.Add(Task.Run(CxChiCang));
            taskList.Add(Task.Run(Buy));

            // An empty line, end of input (ReadLine returns null) or q leaves the loop; p stops
            // the workers but keeps reading; anything else is sent verbatim as a request.
            for (; ; )
            {
                string cmd = Console.ReadLine();
                if (string.IsNullOrEmpty(cmd))
                    break;

                if (cmd == "p")
                    m_quit = 1;
                else if (cmd == "q")
                    break;
                else
                {
                    // A failed command is printed and the loop keeps reading.
                    ok = DoAsk(in cmd, out err, out json, out document, out root, out count);
                    if (!ok) { Console.WriteLine(err); continue; }
                    Console.WriteLine(json);
                }
            }

            // Stops the workers even when the loop ended without p.
            m_quit = 1;
            // Sends the interface exit request before waiting for the workers.
            ask = "下单?请求=退出接口";
            ok = DoAsk(in ask, out err, out json, out document, out root, out count);
            if (!ok) { Console.WriteLine(err); }
            else Console.WriteLine(json);


            // Blocks until every worker returns: after m_quit becomes nonzero, or, for the loops
            // that break on failure, after a failed request.
            Task.WaitAll(taskList.ToArray());

            return Task.CompletedTask;
        }


        /// <summary>
        /// Sends one request through the native Ask and parses the reply. Returns false with err
        /// set when the pointer is zero, the string can't be read, or the reply has an 错误 property;
        /// otherwise returns true, with count taken from 数量 when present and left at 0 when absent.
        /// The out document and root are always assigned, as an empty object on the early failures,
        /// so the callers' TryGetProperty calls find nothing.
        /// </summary>
        public static bool DoAsk(in string ask,
            out string err,
            out string json,
            out JsonDocument document,
            out JsonElement root,
            out int count)
        {
            count = 0;
            err = "";
            json = "{}";
            JsonElement result;

            // The reply is a pointer to a null-terminated UTF-16 string.
            nint pszJson = TradeApi.Ask(ask);

            document = JsonDocument.Parse(json);
            root = document.RootElement;

            if (nint.Zero == pszJson)
            {
                err = "Ask(ask) 返回值为空";
                return false;
            }

            string? pStr = Marshal.PtrToStringUni(pszJson);
            if (pStr == null)
            {
                err = "Marshal.PtrToStringUni 返回值为空";
                return false;
            }

            json = pStr;
            document = JsonDocument.Parse(json);
            root = document.RootElement;


            // Any 错误 property marks the reply as failed whatever else it holds; its value becomes
            // err.
            if (root.TryGetProperty("错误", out result))
            {
                err = $"{result}";
                Console.WriteLine(err);
                return false;
            }

            if (root.TryGetProperty("数量", out result))
            {
                // 数量 is converted through its text, so {"数量": 3} and {"数量": "3"} both give 3.
                count = Convert.ToInt32(result.ToString());
            }

            return true;
        }

        // 查询资金
        public static async Task CxZiJin()
        {
            // Polls funds every 500 ms; the first failed query prints the error and ends this loop
            // for good.
            while (m_quit == 0)
            {
                string str;
                int count = 0;
                string err = "";
                string json = "";
                JsonElement result;
                JsonDocument document;
                JsonElement root;
                document = JsonDocument.Parse("{}");
                root = document.RootElement;
                string ask = "下单?请求=查询资金&等待=3000&通道=" + Channel;

                bool ok = DoAsk(in ask, out err, out json, out document, out root, out count);
                if (!ok) { Console.WriteLine(err); break; }

                string haoShi = "";
                if (root.TryGetProperty("耗时", out result))
                {
                    haoShi = $"{result}";
                }

                if (root.TryGetProperty("数据", out result))
                {
                    // Prints columns 0, 1 and 2 of the first row, so the reply needs at least one
                    // row.
                    var item = result[0];
                    item = item[0];
                    string kyye = $"{item}";
                    item = result[0];
                    item = item[1];
                    string zdje = $"{item}";
                    item = result[0];
                    item = item[2];
                    string kqje = $"{item}";
                    for (int x = 0; x < result.GetArrayLength(); ++x)
                    {
                        var item1 = result[x];
                        for (int y = 0; y < item1.GetArrayLength(); ++y)
                        {
                            item = item1[y];
                            str = $"{item}";
                        }
                    }
                    Console.WriteLine($"查询资金：[{kyye}, {zdje}, {kqje}], 耗时: {haoShi}");
                }
                Thread.Sleep(500);
            }

            await Task.CompletedTask;
        }

        // 查询委托
        public static async Task CxWeiTuo()
        {
            // Polls orders every second; a failed query ends the loop without printing.
            while (m_quit == 0)
            {
                int count = 0;
                string err = "";
                string json = "";
                JsonElement result;
                JsonDocument document;
                JsonElement root;
                document = JsonDocument.Parse("{}");
                root = document.RootElement;
                string ask = "下单?请求=查询委托&等待=3000&通道=" + Channel;
                bool ok = DoAsk(in ask, out err, out json, out document, out root, out count);
                if (!ok) { break; }

                string haoShi = "";
                if (root.TryGetProperty("耗时", out result))
                {
                    haoShi = $"{result}";
                }

                // Holds pairs in order, label then contract number, one pair for each order not
                // yet cancelled; the cancel step reads them back two at a time.
                var lstHeTong = new System.Collections.Generic.List<string>();
                if (root.TryGetProperty("数据", out result))
                {
                    int idx = 0;
                    int n = result.GetArrayLength();
                    int shows = 0;
                    while (idx < n)
                    {
                        // The flag is checked inside the row scan as well, so a stop request ends
                        // the worker partway through a poll.
                        if (m_quit != 0)
                            return;
                        var item = result[idx];
                        // Uses columns 1, 2, 3, 8, 11 and 12, so each row needs at least 13
                        // columns.
                        string code = $"{item[1]}";
                        string name = $"{item[2]}";
                        string status = $"{item[3]}";
                        string price = $"{item[8]}";
                        string stype = $"{item[12]}";

                        string heTong = $"{item[11]}";

                        string label = "";
                        // Rows with either cancelled status are skipped and never queued for
                        // cancellation.
                        if (status == "已撤" || status == "全部撤单")
                        { }
                        else
                        {
                            // The label is a market prefix plus the code: code 600022 with type
                            // 深圳Ａ股 gives SZ600022, and any other type gives SH600022.
                            label = "SH" + code;
                            if (stype == "深圳Ａ股")
                                label = "SZ" + code;
                            lstHeTong.Add(label);
                            lstHeTong.Add(heTong);


                            // Only the first active order of each poll is printed.
                            if (shows++ == 0)
                                Console.WriteLine($"查询委托：[{code}, {name}, {price}], 耗时: {haoShi}");
                        }

                        ++idx;
                    }
                }

                // 委托超过100条, 循环取消
                if (lstHeTong.Count / 2 >= 100)
                {
                    // With 100 active orders the list has 200 entries; j steps 0, 2, ..., 198 and
                    // cancels each pair, e.g. lstHeTong[0] as the label with lstHeTong[1] as the
                    // contract number. Below 100 orders nothing is cancelled.
                    for (int j = 0, n = lstHeTong.Count(); j < n; j += 2)
                    {
                        if (m_quit != 0)
                            return;
                        Cancel(lstHeTong[j], lstHeTong[j + 1]);
                    }
                }
                Thread.Sleep(1000);
            }
            await Task.CompletedTask;
        }

        // 查询成交
        public static async Task CxChengJiao()
        {
            // Polls trades every 500 ms and stops for good on the first failed query, without
            // printing.
            while (m_quit == 0)
            {
                int count = 0;
                string err = "";
                string json = "";
                JsonElement result;
                JsonDocument document;
                JsonElement root;
                document = JsonDocument.Parse("{}");
                root = document.RootElement;
                string ask = "下单?请求=查询成交&等待=3000&通道=" + Channel;
                bool ok = DoAsk(in ask, out err, out json, out document, out root, out count);
                if (!ok) { break; }

                string haoShi = "";
                if (root.TryGetProperty("耗时", out result))
                {
                    haoShi = $"{result}";
                }

                if (root.TryGetProperty("数据", out result) && result.GetArrayLength() > 0)
                {
                    // Only the first trade row is shown; with no trades nothing is.
                    var item = result[0];
                    item = item[1];
                    string code = $"{item}";// 代码
                    item = result[0];
                    item = item[2];
                    string name = $"{item}";// 名称
                    item = result[0];// 成交价
                    item = item[3];
                    string price = $"{item}";
                    Console.WriteLine($"查询成交：[{code}, {name}, {price}], 耗时: {haoShi}");
                }

                Thread.Sleep(500);
            }

            await Task.CompletedTask;
        }

        // 查询持仓
        public static async Task CxChiCang()
        {
            // Polls positions every 500 ms.
            while (m_quit == 0)
            {
                int count = 0;
                string err = "";
                string json = "";
                JsonElement result;
                JsonDocument document;
                JsonElement root;
                document = JsonDocument.Parse("{}");
                root = document.RootElement;
                string ask = "下单?请求=查询持仓&等待=3000&通道=" + Channel;
                bool ok = DoAsk(in ask, out err, out json, out document, out root, out count);
                // Unlike the other pollers, a failure is printed and retried after 500 ms instead
                // of ending the loop.
                if (!ok)
                {
                    Console.WriteLine(err);
                    Thread.Sleep(500);
                    continue;
                }

                string haoShi = "";
                if (root.TryGetProperty("耗时", out result))
                {
                    haoShi = $"{result}";
                }

                if (root.TryGetProperty("数据", out result) && result.GetArrayLength() > 0)
                {
                    // Reads columns 1, 2 and 8 of the first row, so each row needs at least 9
                    // columns; with no positions nothing is shown.
                    var item = result[0];
                    item = item[1];
                    string code = $"{item}";// 代码
                    item = result[0];
                    item = item[2];
                    string name = $"{item}";// 名称
                    item = result[0];
                    item = item[8];
                    string count1 = $"{item}";// 数量
                    Console.WriteLine($"查询持仓：[{code}, {name}, {count1}], 耗时: {haoShi}");
                }
                Thread.Sleep(500);
            }

            await Task.CompletedTask;
        }

        // 买入
        public static async Task Buy()
        {
            // Counts iterations to choose which code to buy.
            int x = 0;
            // Places one buy order per second until stopped; a failed order ends buying.
            while (m_quit == 0)
            {
                ++x;
                int count = 0;
                string err = "";
                string json = "";
                JsonElement result;
                JsonDocument document;
                JsonElement root;
                document = JsonDocument.Parse("{}");
                root = document.RootElement;
                // Alternates codes by parity. For example, x = 1 gives SH600022 and x = 2 gives
                // SH600157. The price is the same for both.
                string code = (x % 2 == 1) ? "SH600022" : "SH600157";
                string price = "1.24";
                // Each order is for 100 shares at the fixed price on the configured channel.
                string ask = "下单?请求=买入&代码=" + code + "&数量=100&价格=" + price + "&通道=" + Channel;
                bool ok = DoAsk(in ask, out err, out json, out document, out root, out count);
                if (!ok) { break; }

                string haoShi = "";
                if (root.TryGetProperty("耗时", out result))
                {
                    haoShi = $"{result}";
                }

                // A contract number in the reply is reported as success; a reply without one
                // prints nothing.
                if (root.TryGetProperty("合同号", out result))
                {
                    string heTong = $"{result}";
                    Console.WriteLine("买入成功，合同号：" + heTong + ", 耗时: " + haoShi);
                }

                Thread.Sleep(1000);
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Cancels one order by contract number and labelled code. Returns false only when the
        /// request fails; a reply without 提示信息 still returns true, with nothing printed.
        /// </summary>
        public static bool Cancel(string label, string heTong)
        {
            int count = 0;
            string err = "";
            string json = "";
            JsonElement result;
            JsonDocument document;
            JsonElement root;
            document = JsonDocument.Parse("{}");
            root = document.RootElement;
            string ask = "下单?请求=撤单&合同号=" + heTong + "&代码=" + label + "&通道=" + Channel;
            bool ok = DoAsk(in ask, out err, out json, out document, out root, out count);
            if (!ok) { Console.WriteLine(err); return false; }

            string haoShi = "";
            if (root.TryGetProperty("耗时", out result))
            {
                haoShi = $"{result}";
            }

            if (root.TryGetProperty("提示信息", out result))
            {
                string msg = $"{result}";
                Console.WriteLine(msg + ", 耗时: " + haoShi);
            }
            return true;
        }
    }
}
