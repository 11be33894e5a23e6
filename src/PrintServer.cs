/*
 * Runs a local HTTP endpoint that turns JSON order data into ESC/POS byte streams and sends them
 * straight to named Windows printers. Start opens an HttpListener on the loopback host names for
 * the configured port. It then starts a background thread whose loop hands each incoming request
 * to the thread pool. Stop clears the shared running flag, so that the loop exits when its
 * blocking wait fails. ProcessRequest checks the Origin header, routes by path to a status report,
 * a test slip or a bill/KOT print, and answers every non-OPTIONS request with a JSON body. The
 * print methods build a slip with EscPosBuilder and pass its bytes to RawPrinterHelper.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Drawing.Printing;

/*
  ESC/POS Bridge & Silent Print Server
  Acts as a background print driver and local HTTP server on the configured port.
  Allows printing directly to thermal printers without browser popup dialogs.
*/

namespace VelreLin {
    public class PrintServer {
        private HttpListener listener;
        private Thread listenerThread;
        /// <summary>
        /// Shared by Start, Stop and the listener thread. The loop reads it after a failed wait to
        /// tell a shutdown from a passing error.
        /// </summary>
        private bool isRunning = false;
        private AppConfig config;

        /// <summary>
        /// Raised from whatever thread calls Log. That is the caller of Start for startup messages,
        /// and thread-pool threads for print errors.
        /// </summary>
        public event Action<string> OnLog;

        /// <summary>
        /// One instance serves every request handler. It parses /print bodies and writes each JSON
        /// reply.
        /// </summary>
        private JavaScriptSerializer serializer = new JavaScriptSerializer();

        public PrintServer(AppConfig cfg) {
            this.config = cfg;
        }

        public void Start() {
            try {
                listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + config.ServerPort + "/");
                listener.Prefixes.Add("http://localhost:" + config.ServerPort + "/");
                listener.Start();
                isRunning = true;
                listenerThread = new Thread(ListenLoop);
                // A background thread does not keep the process alive once the foreground threads
                // end.
                listenerThread.IsBackground = true;
                listenerThread.Start();
                Log("Print Server listening on port " + config.ServerPort);
            } catch (Exception ex) {
                Log("Error starting print server: " + ex.Message);
            }
        }

        /// <summary>
        /// The flag is cleared before the listener stops, so the exception that wakes GetContext
        /// finds isRunning false and ends the loop. Errors are swallowed, so Stop can run even
        /// after a failed Start.
        /// </summary>
        public void Stop() {
            isRunning = false;
            try { if (listener != null) listener.Stop(); } catch { }
            try { if (listenerThread != null) listenerThread.Abort(); } catch { }
        }

        private void Log(string msg) {
            if (OnLog != null) OnLog(msg);
        }

        /// <summary>
        /// GetContext blocks until a request arrives. Each context goes to the thread pool, so a
        /// slow print never holds up accepting the next request. While running, any exception is
        /// ignored and the loop waits again; after Stop it ends the loop.
        /// </summary>
        private void ListenLoop() {
            while (isRunning) {
                try {
                    var ctx = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(c => ProcessRequest((HttpListenerContext)c), ctx);
                } catch {
                    if (!isRunning) break;
                }
            }
        }

        private void ProcessRequest(HttpListenerContext ctx) {
            var request = ctx.Request;
            var response = ctx.Response;

            // Only the POS and kitchen pages may call from a browser: another site's page is refused,
            // and callers that send no Origin (tools on this machine) are served.
            string origin = request.Headers["Origin"];
            bool fromPos = origin == null || (config.PosUrl + "/").StartsWith(origin + "/", StringComparison.OrdinalIgnoreCase)
                || (config.KitchenUrl + "/").StartsWith(origin + "/", StringComparison.OrdinalIgnoreCase);
            // The allowed origin is echoed back only when it matched. Requests without an Origin
            // get no allow header, since no browser check applies to them.
            if (fromPos && origin != null) response.Headers.Add("Access-Control-Allow-Origin", origin);
            response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, X-Requested-With");
            response.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");

            // Preflight requests are answered here, before routing and before the 403 check. A
            // refused origin therefore gets a preflight reply with no Allow-Origin header, and the
            // browser then holds back the real call.
            if (request.HttpMethod == "OPTIONS") {
                response.StatusCode = 200;
                try { response.Close(); } catch { }
                return;
            }

            // Lower-casing lets "/Status" or "/PRINT" route like their lower-case forms.
            string path = request.Url.AbsolutePath.ToLower();
            object result = null;

            try {
                // A refused origin still gets a JSON body, written by the shared code below.
                if (!fromPos) {
                    response.StatusCode = 403;
                    result = new { error = "Forbidden" };
                } else if (path == "/status" || path == "/") {
                    // Lists the printer names known to the Windows spooler. The cashier_installed
                    // and kot_installed flags compare the configured names against this list,
                    // ignoring case.
                    var installed = new List<string>();
                    foreach (string s in PrinterSettings.InstalledPrinters) {
                        installed.Add(s);
                    }
                    result = new {
                        status = "online",
                        name = "Cysania Bakers POS Bridge",
                        version = "1.0",
                        printers = installed,
                        config = new { 
                            cashier = config.CashierPrinter,
                            cashier_installed = installed.Exists(p => p.Equals(config.CashierPrinter, StringComparison.OrdinalIgnoreCase)),
                            kot = config.KotPrinter,
                            kot_installed = installed.Exists(p => p.Equals(config.KotPrinter, StringComparison.OrdinalIgnoreCase))
                        }
                    };
                } else if (path == "/test") {
                    // Only "Kot", in any case, picks the KOT printer. A missing parameter or any
                    // other value prints the test on the cashier printer.
                    string requestedPrinter = request.QueryString["printer"] ?? "Cashier";
                    bool isKot = requestedPrinter.Equals("Kot", StringComparison.OrdinalIgnoreCase);
                    string pName = isKot ? config.KotPrinter : config.CashierPrinter;
                    bool ok = PrintTestSlip(pName, isKot ? "KITCHEN (KOT)" : "CASHIER BILL");
                    result = new { 
                        success = ok, 
                        printer = pName,
                        message = ok ? "Test printed successfully" : "Failed to print test"
                    };
                } else if (path == "/print" && request.HttpMethod == "POST") {
                    string body = "";
                    // Reads the body using the encoding the request declares.
                    using (var reader = new StreamReader(request.InputStream, request.ContentEncoding)) {
                        body = reader.ReadToEnd();
                    }

                    // JavaScriptSerializer turns JSON objects into Dictionary<string, object> and
                    // arrays into ArrayList. The print methods test for exactly these types.
                    // Malformed JSON throws and ends in the 500 reply.
                    var data = serializer.Deserialize<Dictionary<string, object>>(body);

                    string requestedPrinter = data.ContainsKey("printer") ? data["printer"].ToString() : "Cashier";
                    // An explicit "type" wins and is lower-cased. Without it, printer "Kot"
                    // implies "kot", and anything else implies "bill".
                    string printType = data.ContainsKey("type") ? data["type"].ToString().ToLower() : (requestedPrinter.Equals("Kot", StringComparison.OrdinalIgnoreCase) ? "kot" : "bill");

                    Dictionary<string, object> order = null;
                    // Order fields may sit under a nested "order" object or directly at the top
                    // level of the body.
                    if (data.ContainsKey("order") && data["order"] is Dictionary<string, object>) {
                        order = (Dictionary<string, object>)data["order"];
                    } else {
                        order = data;
                    }

                    // Either signal selects the KOT printer. The layout, though, depends only on
                    // printType. So printer "Kot" with type "bill" prints a customer bill on the
                    // KOT printer.
                    bool isKOT = requestedPrinter.Equals("Kot", StringComparison.OrdinalIgnoreCase) || printType == "kot";
                    string targetPrinter = isKOT ? config.KotPrinter : config.CashierPrinter;

                    // Any other non-empty name is used verbatim as a Windows printer name. For
                    // example, printer "Bar" with no type gives printType "bill" and sends a bill
                    // layout to "Bar".
                    if (!string.IsNullOrEmpty(requestedPrinter) && !requestedPrinter.Equals("Cashier", StringComparison.OrdinalIgnoreCase) && !requestedPrinter.Equals("Kot", StringComparison.OrdinalIgnoreCase)) {
                        targetPrinter = requestedPrinter; // override custom name if passed
                    }

                    bool success = false;
                    if (printType == "kot") {
                        success = PrintKotSlip(targetPrinter, order);
                    } else {
                        success = PrintCustomerBill(targetPrinter, order);
                    }

                    result = new {
                        success = success,
                        printer = targetPrinter,
                        type = printType,
                        message = success ? "Printed successfully without popup" : "Spooler error sending to " + targetPrinter
                    };
                } else {
                    // Unknown paths, and /print sent with any method but POST, fall through to
                    // this branch.
                    response.StatusCode = 404;
                    result = new { error = "Not found" };
                }
            } catch (Exception ex) {
                // Parse failures and exceptions from PrintTestSlip land here, with the exception
                // message as the error text.
                response.StatusCode = 500;
                result = new { error = ex.Message };
            }

            // A client that has gone away makes the write throw; its answer is dropped.
            try {
                // The length is set from the encoded UTF-8 bytes before writing. A character count
                // would differ for non-ASCII text.
                byte[] buffer = Encoding.UTF8.GetBytes(serializer.Serialize(result));
                response.ContentType = "application/json";
                response.ContentLength64 = buffer.Length;
                response.OutputStream.Write(buffer, 0, buffer.Length);
                response.Close();
            } catch { }
        }

        // Convert daily bill number into letter + digit token
        public static string GetBillCode(object billNoObj) {
            // Null gives "1". Text that is not a positive integer is returned trimmed and
            // unchanged. Numbers map to nine digits per letter: 1 to 9 give A1 to A9, 10 gives B1,
            // 234 gives Z9. Then letters wrap, so 235 gives A1 again.
            if (billNoObj == null) return "1";
            string str = billNoObj.ToString().Trim();
            int num;
            if (!int.TryParse(str, out num) || num <= 0) return str;
            int letterNum = (num - 1) / 9;
            int numberPart = ((num - 1) % 9) + 1;
            char letter = (char)('A' + (letterNum % 26));
            return string.Format("{0}{1}", letter, numberPart);
        }

        /// <summary>
        /// Builds a 42-column receipt. The three-column rows use widths 24+5+13, which also make
        /// 42. The cash drawer pulse is queued right after initialisation, so it fires when the
        /// bill prints. Any exception is logged and turned into a false result.
        /// </summary>
        public bool PrintCustomerBill(string printerName, Dictionary<string, object> order) {
            try {
                var builder = new EscPosBuilder();
                builder.Initialize();
                builder.OpenCashDrawer();

                // The printed number prefers daily_bill_no, then id, then "1". The same value
                // feeds the large token from GetBillCode.
                string displayNo = (order != null && order.ContainsKey("daily_bill_no")) ? order["daily_bill_no"].ToString() : 
                                   ((order != null && order.ContainsKey("id")) ? order["id"].ToString() : "1");
                string compactToken = GetBillCode(displayNo);

                builder.AlignCenter().DoubleSize(true, true).Bold(true).Line("CYSANIA BAKE HOUSE").NormalSize().Bold(false)
                    .Line("").Bold(true).Line("Bakery  |  Restaurant  |  Hotel").Bold(false).Line("12 Sample Road, Exampletown")
                    .Line("Tel: 011-5550100  |  077-5550199").Line("");

                builder.Divider('=', 42);
                builder.AlignCenter().Line("****  ORDER TOKEN  ****").DoubleSize(true, true).Bold(true)
                    .Line("   " + compactToken + "   ").NormalSize().Bold(false)
                    .Line("Bill No: " + displayNo + "   " + DateTime.Now.ToString("dd/MM/yy  HH:mm"));
                builder.Divider('=', 42);

                string orderType = (order != null && order.ContainsKey("order_type")) ? order["order_type"].ToString().ToUpper() : "DINE IN";
                string people = (order != null && order.ContainsKey("people_count")) ? order["people_count"].ToString() : "";
                string pInfo = "";
                // An empty or "0" people_count adds nothing. Otherwise an order type containing
                // "DINE IN" counts plates and any other type counts parcels. For example, 3 with
                // "TAKE AWAY" gives "  (3 Parcels)".
                if (!string.IsNullOrEmpty(people) && people != "0") {
                    pInfo = "  (" + people + (orderType.Contains("DINE IN") ? " Plates" : " Parcels") + ")";
                }

                builder.AlignCenter().Bold(true).DoubleSize(false, true).Line(">> " + orderType + pInfo + " <<").NormalSize().Bold(false);

                // Pre-order, customer and note details
                string sTime = (order != null && order.ContainsKey("scheduled_time") && order["scheduled_time"] != null) ? order["scheduled_time"].ToString().Trim() : "";
                string cName = (order != null && order.ContainsKey("customer_name") && order["customer_name"] != null) ? order["customer_name"].ToString().Trim() : "";
                string cPhone = (order != null && order.ContainsKey("customer_phone") && order["customer_phone"] != null) ? order["customer_phone"].ToString().Trim() : "";
                string orderNotes = (order != null && order.ContainsKey("order_notes") && order["order_notes"] != null) ? order["order_notes"].ToString().Trim() : "";

                // The banner appears when a scheduled time is given or status is exactly
                // "scheduled". In the second case sTime may be empty, which prints a blank line.
                if (!string.IsNullOrEmpty(sTime) || (order != null && order.ContainsKey("status") && order["status"] != null && order["status"].ToString() == "scheduled")) {
                    builder.AlignCenter().Bold(true).DoubleSize(false, true).Line("*** PRE-ORDER / PICKUP ***").Line(sTime).NormalSize().Bold(false);
                }

                if (!string.IsNullOrEmpty(cName) || !string.IsNullOrEmpty(cPhone)) {
                    builder.AlignCenter().Line("Customer: " + cName + (string.IsNullOrEmpty(cPhone) ? "" : " (" + cPhone + ")"));
                }

                if (!string.IsNullOrEmpty(orderNotes)) {
                    builder.AlignCenter().Line("Note: " + orderNotes);
                }

                builder.Divider('-', 42);
                builder.AlignLeft().Bold(true).ThreeColumn("ITEM", "QTY", "AMOUNT (Rs)", 24, 5, 13).Bold(false).Divider('-', 42);

                int totalQty = 0;
                int itemCount = 0;
                decimal calcSubtotal = 0;

                // Only an ArrayList of dictionaries is listed. Any other items value, or a
                // non-dictionary entry, is passed over, and the totals then come only from what
                // was listed.
                if (order != null && order.ContainsKey("items") && order["items"] is System.Collections.ArrayList) {
                    var itemsArr = (System.Collections.ArrayList)order["items"];
                    foreach (var rawItem in itemsArr) {
                        if (rawItem is Dictionary<string, object>) {
                            var item = (Dictionary<string, object>)rawItem;
                            string name = item.ContainsKey("name") ? item["name"].ToString().Trim() : "";
                            string qtyStr = item.ContainsKey("qty") ? item["qty"].ToString() : "1";
                            decimal price = 0;
                            // A price that fails to parse stays 0.
                            if (item.ContainsKey("price")) decimal.TryParse(item["price"].ToString(), out price);

                            int q = 1;
                            // int.TryParse resets its out value on failure, so a qty that does not
                            // parse becomes 0, not 1. Such a line then totals 0 and adds nothing
                            // to the quantity.
                            int.TryParse(qtyStr, out q);
                            decimal lineTotal = price * q;

                            totalQty += q;
                            itemCount++;
                            calcSubtotal += lineTotal;

                            // Names longer than 22 characters would not fit the 24-wide item
                            // column. They get their own line, followed by a detail row: q=2 at
                            // 150 gives "  2x150.00" on the left and "300.00" on the right.
                            if (name.Length > 22) {
                                builder.Line(name);
                                string priceStr = q > 1 ? "  " + q + "x" + price.ToString("0.00") : "  1 pc";
                                builder.TwoColumn(priceStr, lineTotal.ToString("0.00"), 42);
                            } else {
                                builder.ThreeColumn(name, q.ToString(), lineTotal.ToString("0.00"), 24, 5, 13);
                                if (q > 1) {
                                    builder.Line("    @ Rs " + price.ToString("0.00") + " each");
                                }
                            }

                            // Addons
                            if (item.ContainsKey("addons") && item["addons"] is System.Collections.ArrayList) {
                                var addonsArr = (System.Collections.ArrayList)item["addons"];
                                foreach (var rawAddon in addonsArr) {
                                    if (rawAddon is Dictionary<string, object>) {
                                        var addon = (Dictionary<string, object>)rawAddon;
                                        string aName = addon.ContainsKey("name") ? addon["name"].ToString().Trim() : "";
                                        string aQtyStr = addon.ContainsKey("qty") ? addon["qty"].ToString() : "1";
                                        decimal aPrice = 0;
                                        if (addon.ContainsKey("price")) decimal.TryParse(addon["price"].ToString(), out aPrice);

                                        int aQ = 1;
                                        int.TryParse(aQtyStr, out aQ);
                                        // Add-ons scale with the item quantity. Price 50 with aQ 2
                                        // on an item of q 3 totals 300.00 and adds 6 to totalQty.
                                        decimal aLineTotal = aPrice * aQ * q;

                                        totalQty += (aQ * q);
                                        calcSubtotal += aLineTotal;

                                        builder.TwoColumn("    + " + aName + (aQ > 1 ? " x" + aQ : ""), aLineTotal.ToString("0.00"), 42);
                                    }
                                }
                            }
                        }
                    }
                }

                builder.Divider('-', 42).TwoColumn("  Items: " + itemCount, "Qty: " + totalQty, 42);

                // A positive, parseable order total replaces the computed subtotal on the slip. A
                // missing, zero or unreadable total leaves calcSubtotal in place.
                decimal displayTotal = calcSubtotal;
                if (order != null && order.ContainsKey("total")) {
                    decimal dbTotal = 0;
                    if (decimal.TryParse(order["total"].ToString(), out dbTotal) && dbTotal > 0) displayTotal = dbTotal;
                }

                builder.Divider('=', 42).AlignCenter().Bold(true).Line("TOTAL AMOUNT").DoubleSize(true, true)
                    .Line("Rs " + displayTotal.ToString("#,##0.00")).NormalSize().Bold(false);

                // Cash & Balance
                if (order != null && order.ContainsKey("cash_received")) {
                    decimal cashReceived = 0;
                    if (decimal.TryParse(order["cash_received"].ToString(), out cashReceived) && cashReceived > 0) {
                        builder.Divider('-', 42).AlignLeft().TwoColumn("  Cash Received:", "Rs " + cashReceived.ToString("#,##0.00"), 42);
                        // The change line is printed only when the cash covers the displayed
                        // total. The cash received line itself is always printed once cash parses
                        // above zero.
                        decimal balance = cashReceived - displayTotal;
                        if (balance >= 0) {
                            builder.Bold(true).TwoColumn("  Balance / Change:", "Rs " + balance.ToString("#,##0.00"), 42).Bold(false);
                        }
                    }
                }

                builder.Divider('=', 42).AlignCenter().Bold(true).Line("Thank you for visiting us!").Bold(false)
                    .Line("We hope to see you again soon.").Line("")
                    .Line("- - - - - - - - - - - - - - - - - - - -")
                    .Line("Powered by WeldaRia  |  077-5550199")
                    .FeedAndCut(4);

                // The result is whatever RawPrinterHelper reports for the spool job, named
                // "Cysania Bakers Bill".
                return RawPrinterHelper.SendBytesToPrinter(printerName, builder.ToBytes(), "Cysania Bakers Bill");

            } catch (Exception ex) {
                Log("Error printing bill: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds a kitchen ticket with the same token, order type and customer header as the bill,
        /// but without prices or totals. Items flagged as not needing the kitchen are left off.
        /// Names are upper-cased, and exceptions are logged and return false.
        /// </summary>
        public bool PrintKotSlip(string printerName, Dictionary<string, object> order) {
            try {
                var builder = new EscPosBuilder();
                builder.Initialize();

                string displayNo = (order != null && order.ContainsKey("daily_bill_no")) ? order["daily_bill_no"].ToString() : 
                                   ((order != null && order.ContainsKey("id")) ? order["id"].ToString() : "1");
                string compactToken = GetBillCode(displayNo);

                string orderType = (order != null && order.ContainsKey("order_type")) ? order["order_type"].ToString().ToUpper() : "DINE IN";
                string people = (order != null && order.ContainsKey("people_count")) ? order["people_count"].ToString() : "";
                // Uses the short forms "PL" and "PC" in place of the bill's "Plates" and
                // "Parcels". For example, 2 with "DINE IN" gives " (2 PL)".
                string pInfo = (!string.IsNullOrEmpty(people) && people != "0") ? " (" + people + (orderType.Contains("DINE IN") ? " PL" : " PC") + ")" : "";
                
                builder.AlignCenter().Bold(true).Line("-- KOT --").DoubleSize(true, true).Line(compactToken).NormalSize().Bold(false)
                    .Line("Bill#" + displayNo + "  " + DateTime.Now.ToString("HH:mm  dd/MM"));
                builder.Divider('-', 42);
                builder.Bold(true).DoubleSize(false, true).AlignCenter().Line(orderType + pInfo).NormalSize().Bold(false);

                string sTime = (order != null && order.ContainsKey("scheduled_time") && order["scheduled_time"] != null) ? order["scheduled_time"].ToString().Trim() : "";
                string cName = (order != null && order.ContainsKey("customer_name") && order["customer_name"] != null) ? order["customer_name"].ToString().Trim() : "";
                string cPhone = (order != null && order.ContainsKey("customer_phone") && order["customer_phone"] != null) ? order["customer_phone"].ToString().Trim() : "";
                string orderNotes = (order != null && order.ContainsKey("order_notes") && order["order_notes"] != null) ? order["order_notes"].ToString().Trim() : "";

                if (!string.IsNullOrEmpty(sTime)) {
                    builder.AlignCenter().Bold(true).Line("*** PRE-ORDER FOR: " + sTime + " ***").Bold(false);
                }
                if (!string.IsNullOrEmpty(cName)) {
                    builder.AlignCenter().Line("Customer: " + cName + (string.IsNullOrEmpty(cPhone) ? "" : " (" + cPhone + ")"));
                }
                if (!string.IsNullOrEmpty(orderNotes)) {
                    builder.AlignCenter().Line("Note: " + orderNotes);
                }

                builder.Divider('-', 42);
                builder.AlignLeft();

                int printedItemsCount = 0;
                if (order != null && order.ContainsKey("items") && order["items"] is System.Collections.ArrayList) {
                    var itemsArr = (System.Collections.ArrayList)order["items"];
                    foreach (var rawItem in itemsArr) {
                        if (rawItem is Dictionary<string, object>) {
                            var item = (Dictionary<string, object>)rawItem;

                            // Skip items that do not need to go to the kitchen
                            if (item.ContainsKey("requires_kod")) {
                                // Only "0" or "false", in any case, drops the item. A missing flag
                                // or any other value, such as "1" or "true", keeps it on the
                                // ticket.
                                string requiresKod = item["requires_kod"].ToString();
                                if (requiresKod == "0" || requiresKod.Equals("false", StringComparison.OrdinalIgnoreCase)) {
                                    continue;
                                }
                            }

                            string name = item.ContainsKey("name") ? item["name"].ToString().ToUpper().Trim() : "";
                            string qtyStr = item.ContainsKey("qty") ? item["qty"].ToString() : "1";
                            printedItemsCount++;

                            // The quantity is printed as its raw text, padded to two characters:
                            // qty 3 gives " 3x  BREAD".
                            builder.Bold(true).Line(qtyStr.PadLeft(2) + "x  " + name).Bold(false);

                            // Addons
                            if (item.ContainsKey("addons") && item["addons"] is System.Collections.ArrayList) {
                                var addonsArr = (System.Collections.ArrayList)item["addons"];
                                foreach (var rawAddon in addonsArr) {
                                    if (rawAddon is Dictionary<string, object>) {
                                        var addon = (Dictionary<string, object>)rawAddon;
                                        string aName = addon.ContainsKey("name") ? addon["name"].ToString().ToUpper().Trim() : "";
                                        string aQtyStr = addon.ContainsKey("qty") ? addon["qty"].ToString() : "1";
                                        int aQ = 1;
                                        int.TryParse(aQtyStr, out aQ);
                                        int q = 1;
                                        // Item qty is re-parsed for each add-on, and a failed
                                        // parse gives 0. Qty 2 with aQ 1 prints "(ADD-ON 2x)". A
                                        // product of 1 or less prints no count.
                                        int.TryParse(qtyStr, out q);
                                        int totalAddonQty = aQ * q;

                                        builder.Bold(true).Line("      + " + aName + " (ADD-ON" + (totalAddonQty > 1 ? " " + totalAddonQty + "x" : "") + ")").Bold(false);
                                    }
                                }
                            }

                            // Item notes print on their own indented line under the item and its
                            // add-ons.
                            if (item.ContainsKey("notes") && item["notes"] != null && !string.IsNullOrEmpty(item["notes"].ToString())) builder.Line("    * " + item["notes"].ToString());
                        }
                    }
                }

                builder.Divider('=', 42).AlignCenter().Bold(true).Line("PREPARE NOW").NormalSize().Bold(false).FeedAndCut(4);
                // The job is spooled under the document name "Kitchen KOT". The helper's result is
                // returned unchanged.
                return RawPrinterHelper.SendBytesToPrinter(printerName, builder.ToBytes(), "Kitchen KOT");

            } catch (Exception ex) {
                Log("Error printing KOT: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Unlike the bill and KOT methods, this one has no try/catch. Exceptions rise to
        /// ProcessRequest, which answers /test with a 500 reply.
        /// </summary>
        public bool PrintTestSlip(string printerName, string targetType) {
            var builder = new EscPosBuilder();
            builder.Initialize().AlignCenter().DoubleSize(true, true).Bold(true).Line("CYSANIA BAKERS")
                .NormalSize().Bold(false).Line("Silent Print Test Successful!").Divider('-', 42)
                .Line("Target: " + targetType).Line("Printer: " + printerName).Line("Time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
                .Line("Status: OK - No Browser Popup!").Divider('=', 42).FeedAndCut(4);

            return RawPrinterHelper.SendBytesToPrinter(printerName, builder.ToBytes(), "Test Slip");
        }
    }
}
