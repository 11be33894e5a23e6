/*
 * Unit tests for the parts that need no server: the bill-code mapping, the config file round trip,
 * and the exact bytes the ESC/POS builder emits.
 */
using System.IO;
using Xunit;

namespace VelreLin.Tests {
    public class LogicTests {
        [Fact]
        public void GetBillCodeTurnsDailyNumbersIntoLetterAndDigit() {
            // Each letter covers nine numbers, so 10 becomes B1 and 234, which is 26 × 9, becomes
            // Z9; 235 starts over at A1.
            Assert.Equal("A1", PrintServer.GetBillCode(1));
            Assert.Equal("A9", PrintServer.GetBillCode(9));
            Assert.Equal("B1", PrintServer.GetBillCode("10"));
            Assert.Equal("Z9", PrintServer.GetBillCode(234));
            Assert.Equal("A1", PrintServer.GetBillCode(235));
            // Zero, non-numeric text and null are expected to fall outside the letter scheme: 0
            // stays as it is, text is only trimmed, and null gives 1.
            Assert.Equal("0", PrintServer.GetBillCode("0"));
            Assert.Equal("abc", PrintServer.GetBillCode(" abc "));
            Assert.Equal("1", PrintServer.GetBillCode(null));
        }

        [Fact]
        public void AppConfigGivesDefaultsAndReadsBackWhatWasSaved() {
            // A random name in the temp folder means no file exists yet, so the first Load must
            // return the defaults.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".json");
            var config = AppConfig.Load(path);
            Assert.Equal(8089, config.ServerPort);
            Assert.Equal("Cashier", config.CashierPrinter);
            Assert.Equal("KOT", config.KotPrinter);
            Assert.Equal("http://localhost/pos/", config.PosUrl);
            Assert.Equal("http://localhost/pos/kitchen", config.KitchenUrl);

            config.ServerPort = 9000;
            config.CashierPrinter = "Front Desk";
            config.KotPrinter = "Kitchen 2";
            config.PosUrl = "http://pos.local/";
            config.KitchenUrl = "http://pos.local/kds";
            config.Save(path);
            var loaded = AppConfig.Load(path);
            File.Delete(path);
            Assert.Equal(9000, loaded.ServerPort);
            Assert.Equal("Front Desk", loaded.CashierPrinter);
            Assert.Equal("Kitchen 2", loaded.KotPrinter);
            Assert.Equal("http://pos.local/", loaded.PosUrl);
            Assert.Equal("http://pos.local/kds", loaded.KitchenUrl);
        }

        [Fact]
        public void EscPosBuilderWritesCommandsAndColumns() {
            byte[] bytes = new EscPosBuilder().Initialize().Bold(true).DoubleSize(true, false)
                .TwoColumn("Tea", "50.00", 10).ThreeColumn("Bread", "2", "9", 4, 3, 4).NormalSize().ToBytes();
            var expected = new System.Collections.Generic.List<byte> { 0x1B, 0x40, 0x1B, 0x45, 1, 0x1D, 0x21, 0x10 };
            expected.AddRange(System.Text.Encoding.ASCII.GetBytes("Tea  50.00\nBrea  2   9\n"));
            expected.AddRange(new byte[] { 0x1D, 0x21, 0 });
            Assert.Equal(expected.ToArray(), bytes);
        }
    }
}
