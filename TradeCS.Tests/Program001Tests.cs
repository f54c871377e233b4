/*
 * Each test runs 001_TradeCS until it exits with code 0 and then reads its output. Run.Expect
 * searches only past its last match, so the checks must follow the program's output order.
 */
using Xunit;

namespace TradeCS.Tests
{
    /// <summary>
    /// The jobs of 001_TradeCS, each run once: buy, cancel when asked, then funds, today's orders
    /// and trades, and positions.
    /// </summary>
    public class Program001Tests
    {
        [Fact]
        public void BuyFillsAndShowsInFundsOrdersTradesAndPositions()
        {
            using var run = new Run("001_TradeCS");
            Assert.Equal(0, run.Finish());
            run.Expect("查询资金 {\"可用余额\":99020.00,\"冻结金额\":0.00");
            run.Expect("\"状态\":\"已成\"");
            run.Expect("查询当日成交 {\"合同号\":\"1\"");
            run.Expect("查询仓位 {\"股东代码\":\"A100000001\",\"代码\":\"600000\"");
            run.Expect(line => line == "1", "the count of positions");
        }

        [Fact]
        public void CancelsARestingOrderAndFreesItsMoney()
        {
            // With a quotes file that prices SH600000 at 10.50 and the arguments SH600000 and 1,
            // the order is cancelled, so funds return to the full 100000.00 with nothing frozen.
            using var run = new Run("001_TradeCS", "SH600000 10.50 浦发银行", "SH600000", "1");
            Assert.Equal(0, run.Finish());
            run.Expect("查询资金 {\"可用余额\":100000.00,\"冻结金额\":0.00");
            run.Expect("\"状态\":\"已撤\"");
            run.Expect(line => line == "", "the blank line for no trade");
            run.Expect(line => line == "0", "the count of positions");
        }

        [Fact]
        public void CancelOfAFilledOrderFails()
        {
            // Without the quotes file the order fills, so the same cancel fails with a count of 1.
            using var run = new Run("001_TradeCS", null, "SH600000", "1");
            Assert.Equal(0, run.Finish());
            run.Expect("撤单失败数量=1");
            run.Expect("信用撤单 撤单,SH600000=1,证券类别=股票 ([{\"失败数量\":1}])");
        }
    }
}
