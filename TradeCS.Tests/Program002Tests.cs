/*
 * Each test starts 002_TradeCS through Run and follows its log. Timed lines end with a duration
 * after "耗时: ", so the expected text stops before it. The program runs until its input closes or
 * it reads "q", and tests that never call Finish rely on Run's disposal to end the process.
 */
using System.Linq;
using Xunit;

namespace TradeCS.Tests
{
    /// <summary>
    /// The jobs of 002_TradeCS: it logs in, its five routines poll and buy, and typed lines go to
    /// the library raw.
    /// </summary>
    public class Program002Tests
    {
        [Fact]
        public void LogsInAndExitsAtEndOfInput()
        {
            using var run = new Run("002_TradeCS");
            run.Expect("认证服务不可用");
            run.Expect("股东信息：[A100000001, 0100000001, demo_user], 耗时: ");
            Assert.Equal(0, run.Finish());
        }

        [Fact]
        public void PollsFundsWithRestingOrdersFrozen()
        {
            using var run = new Run("002_TradeCS");
            run.Expect("查询资金：[100000.00, 0.00, 100000.00], 耗时: ");
            run.Expect(", 124.00, ");
        }

        [Fact]
        public void BuysInTurnAndListsOrdersTradesAndPositions()
        {
            using var run = new Run("002_TradeCS");
            run.Expect("买入成功，合同号：1, 耗时: ");
            run.Expect("查询委托：[600022, 山东钢铁, 1.24], 耗时: ");
            run.Expect("买入成功，合同号：2, 耗时: ");
            run.Expect("查询成交：[600157, 永泰能源, 1.20], 耗时: ");
            run.Expect("查询持仓：[600157, 永泰能源, 100], 耗时: ");
            run.Expect("查询持仓：[600157, 永泰能源, 200], 耗时: ");
        }

        [Fact]
        public void KeepsPollingTradesAndPositionsWhileThereAreNone()
        {
            using var run = new Run("002_TradeCS", "SH600022 1.30 山东钢铁\nSH600157 1.30 永泰能源\nSH600000 9.80 浦发银行");
            run.Expect("买入成功，合同号：2, 耗时: ");
            // The quotes file prices SH600000 at 9.80, so this typed buy at that price is expected
            // to show up in trades and then positions.
            run.Send("下单?请求=买入&代码=SH600000&数量=100&价格=9.80&通道=0");
            run.Expect("查询成交：[600000, 浦发银行, 9.80], 耗时: ");
            run.Expect("查询持仓：[600000, 浦发银行, 100], 耗时: ");
            run.Send("q");
            Assert.Equal(0, run.Finish());
        }

        [Fact]
        public void CancelsEveryOrderOnceAHundredAreOpen()
        {
            using var run = new Run("002_TradeCS");
            // One hundred buys of 100 shares at price 1 would freeze 100 × 100 × 1 = 10000. A
            // frozen amount below 1000 in a later funds line therefore means their money was
            // freed.
            run.Send(Enumerable.Repeat("下单?请求=买入&代码=SH600000&数量=100&价格=1&通道=0", 100).ToArray());
            for (int i = 0; i < 100; ++i)
                run.Expect("撤单成功");
            run.Expect(line => line.StartsWith("查询委托：") && !line.Contains("600000"), "the typed orders gone");
            run.Expect(line => line.StartsWith("查询资金：") && decimal.Parse(line.Split(", ")[1]) < 1000, "their money freed");
        }

        [Fact]
        public void PassesTypedLinesRawAndStopsOnP()
        {
            using var run = new Run("002_TradeCS");
            run.Expect("买入成功，合同号：2, 耗时: ");
            run.Send("下单?请求=撤单&合同号=2&代码=SH600157&通道=0");
            run.Expect("撤单失败：没有可撤的委托");
            // 100000 shares at 100 cost 10000000, far above the 100000.00 the funds poll shows, so
            // this buy is refused.
            run.Send("下单?请求=买入&代码=SH600000&数量=100000&价格=100&通道=0");
            run.Expect("可用资金不足");
            // After "p", the typed funds query is answered with the library's JSON reply.
            run.Send("p", "下单?请求=查询资金&通道=0");
            run.Expect("{\"数量\":1,\"数据\":[[\"");
            run.Send("q");
            run.Expect("{\"提示信息\":\"已退出\"");
            Assert.Equal(0, run.Finish());
        }
    }
}
