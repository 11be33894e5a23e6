/*
 * Holds the print server's port, the two printer queue names and two page addresses, read from and
 * written to a JSON file.
 */
using System.IO;
using System.Web.Script.Serialization;

namespace VelreLin {
    // Settings kept as config.json beside the exe; a missing file gives the defaults.
    public class AppConfig {
        public int ServerPort { get; set; } = 8089;
        public string CashierPrinter { get; set; } = "Cashier";
        public string KotPrinter { get; set; } = "KOT";
        public string PosUrl { get; set; } = "http://localhost/pos/";
        public string KitchenUrl { get; set; } = "http://localhost/pos/kitchen";

        public static AppConfig Load(string path) {
            if (!File.Exists(path)) return new AppConfig();
            // JavaScriptSerializer sets only the keys present in the file, so any key left out
            // keeps its default.
            return new JavaScriptSerializer().Deserialize<AppConfig>(File.ReadAllText(path));
        }

        public void Save(string path) {
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(this));
        }
    }
}
