/*
 * Runs integration tests against a live PrintServer on loopback, sending real HTTP requests and
 * checking both the JSON replies and the bytes that reach the printer queues. All tests in the
 * class share one fixture, and so one server and one AppConfig object, which any test that edits
 * the config must restore. Output is read from per-queue .prn files under stubs/out; each test
 * records a file's size before sending and reads only what appears past it, since earlier jobs
 * remain in the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace VelreLin.Tests {
    // The print server on a free port, printing to the CUPS queues that stubs/printers.sh sets up.
    public class ServerFixture : IDisposable {
        public AppConfig Config = new AppConfig();
        public PrintServer Server;

        public ServerFixture() {
            // Port 0 lets the system pick a free port; the probe is stopped so the server can bind
            // that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Config.ServerPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The server gets this same Config object, and SavedPrinterNameReachesTheRunningServer
            // relies on edits to it reaching the running server.
            Server = new PrintServer(Config);
            Server.Start();
        }

        public void Dispose() { Server.Stop(); }
    }

    public class ServerTests : IClassFixture<ServerFixture> {
        private static readonly string OutDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/out"));
        private ServerFixture fixture;

        public ServerTests(ServerFixture fixture) { this.fixture = fixture; }

        private int Send(string method, string path, string body, out string text, string origin = null) {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + fixture.Config.ServerPort + path);
            request.Method = method;
            // No proxy, so the request goes straight to the loopback server.
            request.Proxy = null;
            if (origin != null) request.Headers["Origin"] = origin;
            if (body != null) {
                byte[] data = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            }
            HttpWebResponse response;
            // GetResponse throws on error statuses such as 403, 404 and 500, so the response
            // carried by the exception is used to read their codes and bodies.
            try { response = (HttpWebResponse)request.GetResponse(); } catch (WebException ex) { response = (HttpWebResponse)ex.Response; }
            using (response) {
                text = new StreamReader(response.GetResponseStream()).ReadToEnd();
                int status = (int)response.StatusCode;
                // Every reply must echo the request's Origin in Access-Control-Allow-Origin,
                // except a 403, which must carry none; when no Origin is sent, the header must be
                // absent.
                Assert.Equal(status == 403 ? null : origin, response.Headers["Access-Control-Allow-Origin"]);
                return status;
            }
        }

        private Dictionary<string, object> Json(string method, string path, string body, int status, string origin = null) {
            string text;
            Assert.Equal(status, Send(method, path, body, out text, origin));
            // JavaScriptSerializer returns JSON arrays as ArrayList and nested objects as
            // dictionaries, which is why the tests cast to those types.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        }

        private static long Size(string printer) {
            var file = new FileInfo(Path.Combine(OutDir, printer + ".prn"));
            // A queue that has printed nothing yet has no file, so its offset is 0.
            return file.Exists ? file.Length : 0;
        }

        // What the printer received after offset, once it holds the job's last line.
        private static string Received(string printer, long offset, string lastLine) {
            string path = Path.Combine(OutDir, printer + ".prn");
            string text = "";
            // Polls every 200 ms up to 150 times, about 30 seconds, until the bytes after offset
            // contain lastLine; a job that never finishes fails the assert below.
            for (int i = 0; i < 150 && !text.Contains(lastLine); i++) {
                Thread.Sleep(200);
                byte[] all = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
                text = all.Length > offset ? Encoding.ASCII.GetString(all, (int)offset, all.Length - (int)offset) : "";
            }
            Assert.Contains(lastLine, text);
            return text;
        }

        [Fact]
        public void StatusNamesConfiguredAndInstalledPrinters() {
            var status = Json("GET", "/status", null, 200);
            Assert.Equal("online", status["status"]);
            Assert.Contains("Cashier", ((ArrayList)status["printers"]).ToArray());
            Assert.Contains("KOT", ((ArrayList)status["printers"]).ToArray());
            var config = (Dictionary<string, object>)status["config"];
            Assert.Equal("Cashier", config["cashier"]);
            Assert.Equal("KOT", config["kot"]);
            Assert.Equal(true, config["cashier_installed"]);
            Assert.Equal(true, config["kot_installed"]);
        }

        [Fact]
        public void OptionsUnknownPathsAndBadBodies() {
            string text;
            // An OPTIONS preflight gets 200, GET on /print is not found, and unparsable JSON gives
            // 500 with an error field.
            Assert.Equal(200, Send("OPTIONS", "/print", null, out text));
            Assert.Equal("Not found", Json("GET", "/nothing", null, 404)["error"]);
            Assert.Equal("Not found", Json("GET", "/print", null, 404)["error"]);
            Assert.True(Json("POST", "/print", "not json {", 500).ContainsKey("error"));
        }

        [Fact]
        public void TestSlipGoesToTheKotPrinter() {
            long offset = Size("KOT");
            // Kot in mixed case still selects the configured KOT queue.
            var result = Json("GET", "/test?printer=Kot", null, 200);
            Assert.Equal(true, result["success"]);
            Assert.Equal("KOT", result["printer"]);
            Assert.Contains("Target: KITCHEN (KOT)", Received("KOT", offset, "Status: OK"));
        }

        [Fact]
        public void OnlyThePosPagesMayCallFromABrowser() {
            long offset = Size("KOT");
            // The 403 job must not print; the later allowed test slip serves as a marker, and once
            // its last line arrives, Bill#7 must not appear anywhere after the offset.
            Assert.Equal("Forbidden", Json("POST", "/print", "{\"type\":\"kot\",\"daily_bill_no\":7}", 403, "http://shop.example")["error"]);
            Assert.Equal(true, Json("GET", "/test?printer=Kot", null, 200, "http://localhost")["success"]);
            string printed = Received("KOT", offset, "Status: OK");
            Assert.DoesNotContain("Bill#7", printed);
        }

        [Fact]
        public void SavedPrinterNameReachesTheRunningServer() {
            long offset = Size("KOT");
            // Pointing the shared config at KOT sends the cashier test slip to the KOT queue;
            // finally restores it because other tests use the same fixture.
            fixture.Config.CashierPrinter = "KOT";
            try {
                var result = Json("GET", "/test?printer=Cashier", null, 200);
                Assert.Equal("KOT", result["printer"]);
                Assert.Contains("Target: CASHIER BILL", Received("KOT", offset, "Status: OK"));
            } finally {
                fixture.Config.CashierPrinter = "Cashier";
            }
        }

        [Fact]
        public void BillPrintsTokenItemsTotalAndBalance() {
            long offset = Size("Cashier");
            var result = Json("POST", "/print", "{\"printer\":\"Cashier\",\"type\":\"bill\",\"order\":{\"daily_bill_no\":10,\"cash_received\":1500,"
                + "\"items\":[{\"name\":\"Fish Bun\",\"qty\":2,\"price\":120,\"addons\":[{\"name\":\"Cheese\",\"qty\":1,\"price\":20}]},"
                + "{\"name\":\"Chicken Kottu\",\"qty\":1,\"price\":950}]}}", 200);
            Assert.Equal(true, result["success"]);
            Assert.Equal("Cashier", result["printer"]);
            string bill = Received("Cashier", offset, "Powered by");
            Assert.Contains("   B1   ", bill);
            Assert.Contains("Fish Bun                    2       240.00", bill);
            Assert.Contains("    + Cheese", bill);
            Assert.Contains("40.00", bill);
            Assert.Contains("Chicken Kottu               1       950.00", bill);
            Assert.Contains("Rs 1,230.00", bill);
            Assert.Contains("Balance / Change:", bill);
            Assert.Contains("Rs 270.00", bill);
        }

        [Fact]
        public void KotLeavesOutItemsTheKitchenDoesNotMake() {
            long offset = Size("KOT");
            // Cola has requires_kod 0 and must be left off; Fish Bun's null notes must not stop
            // the job, and names print in capitals.
            var result = Json("POST", "/print", "{\"type\":\"kot\",\"daily_bill_no\":3,\"items\":[{\"name\":\"Fish Bun\",\"qty\":2,\"notes\":null},"
                + "{\"name\":\"Cola\",\"qty\":1,\"requires_kod\":0}]}", 200);
            Assert.Equal(true, result["success"]);
            Assert.Equal("KOT", result["printer"]);
            string kot = Received("KOT", offset, "PREPARE NOW");
            Assert.Contains(" 2x  FISH BUN", kot);
            Assert.DoesNotContain("COLA", kot);
        }

        [Fact]
        public void UnknownPrinterNameIsASpoolerError() {
            // An unknown queue still gets HTTP 200, with success false and a spooler message that
            // names the printer.
            var result = Json("POST", "/print", "{\"printer\":\"No Such Printer\",\"order\":{\"id\":5}}", 200);
            Assert.Equal(false, result["success"]);
            Assert.Equal("No Such Printer", result["printer"]);
            Assert.Equal("Spooler error sending to No Such Printer", result["message"]);
        }
    }
}
