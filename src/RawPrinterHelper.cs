/*
 * Opens the named queue through winspool and starts a one-page document whose datatype RAW makes
 * the spooler pass the bytes on unchanged. It writes the whole buffer in a single call, then ends
 * the page and the document and closes the handle. Each step runs only if the one before it
 * succeeded, and every step that started is ended.
 */
using System;
using System.Runtime.InteropServices;

namespace VelreLin {
    // Sends raw ESC/POS bytes to a printer queue through the Windows spooler.
    public class RawPrinterHelper {
        /// <summary>
        /// Sequential Ansi layout matches the native structure the A entry points expect;
        /// pOutputFile is left null so output goes to the queue, not to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOC_INFO_1 {
            public string pDocName;
            public string pOutputFile;
            public string pDatatype;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] DOC_INFO_1 pDocInfo);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBuf, int cbBuf, out int pcWritten);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        // True only when the printer opened and every byte was written as one RAW document.
        public static bool SendBytesToPrinter(string printerName, byte[] bytes, string docName) {
            IntPtr hPrinter;
            // A failed open returns at once, with no handle to close.
            if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero)) return false;
            bool success = false;
            var docInfo = new DOC_INFO_1 { pDocName = docName, pDatatype = "RAW" };
            if (StartDocPrinter(hPrinter, 1, docInfo)) {
                if (StartPagePrinter(hPrinter)) {
                    int written;
                    // A short write counts as failure even when WritePrinter returns true.
                    success = WritePrinter(hPrinter, bytes, bytes.Length, out written) && written == bytes.Length;
                    EndPagePrinter(hPrinter);
                }
                // EndDocPrinter is evaluated first so it still runs when the write failed, and its
                // own failure also makes the result false.
                success = EndDocPrinter(hPrinter) && success;
            }
            ClosePrinter(hPrinter);
            return success;
        }
    }
}
