/*
 * Runs a windowless tray application that starts a print server and opens the point-of-sale and
 * kitchen web pages in Edge app windows. Main first ensures a desktop shortcut, then uses a named
 * mutex to allow one running instance before it runs MainForm. MainForm loads one AppConfig from
 * config.json beside the executable and hands that same object to PrintServer, the tray menu and
 * the settings dialog. The settings dialog changes that object in place and saves it. The Exit
 * menu item stops the server before the application ends.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Web.Script.Serialization;
using System.Drawing;
using System.IO.Ports;
using System.Drawing.Printing;
using System.Diagnostics;

namespace VelreLin
{
    /// <summary>
    /// The form is never shown (see SetVisibleCore), so the tray icon and its menu are the only
    /// interface.
    /// </summary>
    public class MainForm : Form
    {
        private NotifyIcon trayIcon;
        private ContextMenu trayMenu;
        private PrintServer server;
        private AppConfig config;
        private string configPath;

        public MainForm()
        {
            // The same path is used later by the settings dialog to save, so loading and saving
            // always use one file.
            configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
            config = AppConfig.Load(configPath);

            // Must run before the balloon tip below, because trayIcon is created inside
            // InitializeComponent.
            InitializeComponent();
            
            // The server receives the same config instance that the menu and dialog later read and
            // change.
            server = new PrintServer(config);
            server.OnLog += delegate(string msg) {
            };
            // The Exit menu item is what calls Stop on the server.
            server.Start();

            trayIcon.ShowBalloonTip(3000, "Cysania Bakers POS Ready", "Cashier Printer: " + config.CashierPrinter + "\nKot Printer: " + config.KotPrinter + "\nSilent printing active!", ToolTipIcon.Info);
            OpenPosWindow();
        }

        /// <summary>
        /// The menu delegates read server and config when clicked, not when built, so test prints
        /// use the printer names current at click time.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "Cysania Bakers POS - System Bridge";
            this.WindowState = FormWindowState.Minimized;
            this.ShowInTaskbar = false;
            this.Visible = false;

            trayMenu = new ContextMenu();
            trayMenu.MenuItems.Add(new MenuItem("🍔 Open Cashier POS", delegate(object s, EventArgs e) { OpenPosWindow(); }));
            trayMenu.MenuItems.Add(new MenuItem("👨‍🍳 Open Kitchen Display", delegate(object s, EventArgs e) { OpenKitchenWindow(); }));
            trayMenu.MenuItems.Add("-");
            
            trayMenu.MenuItems.Add(new MenuItem("🖨️ Test Cashier Printer", delegate(object s, EventArgs e) {
                bool ok = server.PrintTestSlip(config.CashierPrinter, "CASHIER BILL");
                MessageBox.Show((ok ? "Sent test slip to '" : "Failed to send test slip to '") + config.CashierPrinter + "'!", "Test Print", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            }));
            
            trayMenu.MenuItems.Add(new MenuItem("🍳 Test KOT Printer", delegate(object s, EventArgs e) {
                bool ok = server.PrintTestSlip(config.KotPrinter, "KITCHEN (KOT)");
                MessageBox.Show((ok ? "Sent test ticket to '" : "Failed to send test ticket to '") + config.KotPrinter + "'!", "Test Print", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            }));
            
            trayMenu.MenuItems.Add("-");
            trayMenu.MenuItems.Add(new MenuItem("⚙️ Settings / Printers", delegate(object s, EventArgs e) { ShowSettingsDialog(); }));
            trayMenu.MenuItems.Add(new MenuItem("❌ Exit", delegate(object s, EventArgs e) {
                server.Stop();
                trayIcon.Visible = false;
                Application.Exit();
            }));

            trayIcon = new NotifyIcon();
            trayIcon.Text = "Cysania Bakers POS (Cashier & Kot Active)";
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
            if (File.Exists(iconPath)) {
                try { trayIcon.Icon = new Icon(iconPath); } catch { trayIcon.Icon = SystemIcons.Application; }
            } else {
                trayIcon.Icon = SystemIcons.Application;
            }
            trayIcon.ContextMenu = trayMenu;
            trayIcon.Visible = true;
            trayIcon.DoubleClick += delegate(object s, EventArgs e) { OpenPosWindow(); };
        }

        /// <summary>
        /// This is static and called from Main before the single-instance check, so a second launch
        /// still runs it. It only creates a missing shortcut and never updates an existing one, and
        /// it swallows every error.
        /// </summary>
        public static void EnsureDesktopShortcut()
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string shortcutPath = Path.Combine(desktop, "Cysania Bakers POS.lnk");
                string exePath = Application.ExecutablePath;

                if (!File.Exists(shortcutPath))
                {
                    // Late-bound COM through dynamic; if the ProgID does not resolve, no shortcut
                    // is made.
                    Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                    if (shellType != null)
                    {
                        dynamic shell = Activator.CreateInstance(shellType);
                        dynamic link = shell.CreateShortcut(shortcutPath);
                        link.TargetPath = exePath;
                        link.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                        string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
                        // ",0" selects the first icon in the file.
                        if (File.Exists(iconPath)) link.IconLocation = iconPath + ",0";
                        link.Description = "Cysania Bakers POS (Dual Silent Printing for Cashier & Kot)";
                        link.Save();
                    }
                }
            } catch {}
        }

        private void OpenPosWindow()
        {
            LaunchAppWindow(config.PosUrl);
        }

        private void OpenKitchenWindow()
        {
            LaunchAppWindow(config.KitchenUrl);
        }

        /// <summary>
        /// Prefers Edge in the 32-bit Program Files folder, then in Program Files; if neither
        /// exists, the URL is handed to the shell's default handler. Any failure is reported in a
        /// message box.
        /// </summary>
        private void LaunchAppWindow(string url)
        {
            try
            {
                // Dedicated Edge profile directory for the app windows
                string userDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelreLin\\AppData");
                try { if (!Directory.Exists(userDataDir)) Directory.CreateDirectory(userDataDir); } catch {}

                // Attempt to use Edge by default
                string edgePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft\\Edge\\Application\\msedge.exe");
                if (!File.Exists(edgePath))
                {
                    edgePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft\\Edge\\Application\\msedge.exe");
                }

                if (File.Exists(edgePath))
                {
                    // A null URL becomes empty, and double quotes are escaped so the URL cannot
                    // end the quoted --app argument; a"b becomes a%22b.
                    string safeUrl = (url ?? "").Replace("\"", "%22");
                    // --kiosk-printing lets pages print without the print dialog; the separate
                    // user-data-dir keeps this profile apart from the user's normal Edge profile.
                    string edgeArgs = "--app=\"" + safeUrl + "\" --start-maximized --window-position=0,0 --user-data-dir=\"" + userDataDir + "\" --kiosk-printing --no-first-run --no-default-browser-check --disable-pinch --overscroll-history-navigation=0 --app-window-title=\"Cysania Bake House POS\" --disable-features=Translate,OptimizationHints,MediaRouter,EdgeShare,EdgeCollections,EdgeSidebar,InProductHelp";
                    Process.Start(new ProcessStartInfo { FileName = edgePath, Arguments = edgeArgs, UseShellExecute = true });
                }
                else
                {
                    Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                }
            } catch (Exception ex) {
                MessageBox.Show("Failed to open window: " + ex.Message);
            }
        }

        private void ShowSettingsDialog()
        {
            Form dlg = new Form();
            dlg.Text = "POS System & Printer Settings";
            dlg.Size = new System.Drawing.Size(460, 390);
            dlg.StartPosition = FormStartPosition.CenterScreen;
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.MaximizeBox = false;
            dlg.MinimizeBox = false;

            Label lblCashier = new Label { Text = "Cashier Printer Name (for Customer Bills):", Location = new System.Drawing.Point(20, 15), AutoSize = true };
            // DropDown style lets a printer name be typed even if it is not in the list.
            ComboBox cmbCashier = new ComboBox { Location = new System.Drawing.Point(20, 35), Width = 400, DropDownStyle = ComboBoxStyle.DropDown };
            
            Label lblKot = new Label { Text = "Kitchen (KOT) Printer Name (for Food Orders):", Location = new System.Drawing.Point(20, 75), AutoSize = true };
            ComboBox cmbKot = new ComboBox { Location = new System.Drawing.Point(20, 95), Width = 400, DropDownStyle = ComboBoxStyle.DropDown };

            Label lblPosUrl = new Label { Text = "Cashier POS URL:", Location = new System.Drawing.Point(20, 135), AutoSize = true };
            TextBox txtPosUrl = new TextBox { Location = new System.Drawing.Point(20, 155), Width = 400, Text = config.PosUrl };

            Label lblKitchenUrl = new Label { Text = "Kitchen Display URL:", Location = new System.Drawing.Point(20, 195), AutoSize = true };
            TextBox txtKitchenUrl = new TextBox { Location = new System.Drawing.Point(20, 215), Width = 400, Text = config.KitchenUrl };

            foreach (string p in PrinterSettings.InstalledPrinters) {
                cmbCashier.Items.Add(p);
                cmbKot.Items.Add(p);
            }

            // Set after the list is filled, so a saved name shows even when that printer is not
            // installed.
            cmbCashier.Text = config.CashierPrinter;
            cmbKot.Text = config.KotPrinter;

            // DialogResult.OK also closes the modal dialog after the Click handler has run.
            Button btnSave = new Button { Text = "Save Settings", Location = new System.Drawing.Point(300, 280), Width = 120, Height = 40, DialogResult = DialogResult.OK };
            btnSave.Click += delegate(object s, EventArgs e) {
                // Values are trimmed and saved even when empty; new URLs take effect the next time
                // a window is opened, because the open methods read config at call time.
                config.CashierPrinter = cmbCashier.Text.Trim();
                config.KotPrinter = cmbKot.Text.Trim();
                config.PosUrl = txtPosUrl.Text.Trim();
                config.KitchenUrl = txtKitchenUrl.Text.Trim();
                config.Save(configPath);
                MessageBox.Show("Settings saved successfully!", "Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
                dlg.Close();
            };

            dlg.Controls.Add(lblCashier);
            dlg.Controls.Add(cmbCashier);
            dlg.Controls.Add(lblKot);
            dlg.Controls.Add(cmbKot);
            dlg.Controls.Add(lblPosUrl);
            dlg.Controls.Add(txtPosUrl);
            dlg.Controls.Add(lblKitchenUrl);
            dlg.Controls.Add(txtKitchenUrl);
            dlg.Controls.Add(btnSave);
            dlg.ShowDialog();
            // A form shown with ShowDialog is not disposed on close, so it is disposed here.
            dlg.Dispose();
        }

        /// <summary>
        /// Always passes false, so Application.Run cannot make the form visible.
        /// </summary>
        protected override void SetVisibleCore(bool value) { base.SetVisibleCore(false); }
    }

    static class Program
    {
        /// <summary>
        /// Windows Forms and the COM shell object need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            MainForm.EnsureDesktopShortcut();
            bool createdNew;
            // createdNew is false when another process already holds the mutex name; the using
            // block keeps the mutex held until Run returns.
            using (Mutex mutex = new Mutex(true, "CysaniaBakersPOS_Mutex", out createdNew))
            {
                if (!createdNew) {
                    MessageBox.Show("Cysania Bakers POS Bridge is already running in the system tray!", "Already Running", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }
    }
}
