/*
 * Collects printer command bytes and ASCII text into one list as methods are chained, and ToBytes
 * copies the result out for sending.
 */
using System.Collections.Generic;
using System.Text;

namespace VelreLin {
    // Fluent builder of ESC/POS commands and text for 42-column thermal printers.
    public class EscPosBuilder {
        private const byte ESC = 0x1B;
        private const byte GS = 0x1D;
        private const byte LF = 0x0A;

        /// <summary>
        /// Grows with each call and is never cleared, so one builder makes one job.
        /// </summary>
        private List<byte> bytes = new List<byte>();

        private EscPosBuilder Add(params byte[] data) {
            bytes.AddRange(data);
            return this;
        }

        public EscPosBuilder Initialize() { return Add(ESC, (byte)'@'); }

        // ESC p m t1 t2: pulse on drawer pin 2, 50 ms on, 500 ms off
        public EscPosBuilder OpenCashDrawer() { return Add(ESC, (byte)'p', 0, 25, 250); }

        public EscPosBuilder AlignLeft() { return Add(ESC, (byte)'a', 0); }

        public EscPosBuilder AlignCenter() { return Add(ESC, (byte)'a', 1); }

        public EscPosBuilder Bold(bool on) { return Add(ESC, (byte)'E', (byte)(on ? 1 : 0)); }

        /// <summary>
        /// Width sets bit 0x10 and height bit 0x01 of the size byte, so both give 0x11 and neither
        /// gives 0, the same as NormalSize.
        /// </summary>
        public EscPosBuilder DoubleSize(bool width, bool height) {
            return Add(GS, (byte)'!', (byte)((width ? 0x10 : 0) | (height ? 0x01 : 0)));
        }

        public EscPosBuilder NormalSize() { return Add(GS, (byte)'!', 0); }

        public EscPosBuilder Line(string text) {
            bytes.AddRange(Encoding.ASCII.GetBytes(text));
            return Add(LF);
        }

        public EscPosBuilder Divider(char c, int width) { return Line(new string(c, width)); }

        public EscPosBuilder TwoColumn(string left, string right, int width) {
            // Tea and 50.00 in width 10 leave a gap of 2; a gap of zero or less still gets one
            // space, so the line then runs past the width.
            int gap = width - left.Length - right.Length;
            return Line(left + new string(' ', gap > 0 ? gap : 1) + right);
        }

        public EscPosBuilder ThreeColumn(string a, string b, string c, int w1, int w2, int w3) {
            // Only the first column is cut to its width; b and c are padded on the left but never
            // shortened.
            if (a.Length > w1) a = a.Substring(0, w1);
            return Line(a.PadRight(w1) + b.PadLeft(w2) + c.PadLeft(w3));
        }

        public EscPosBuilder FeedAndCut(int lines) { return Add(ESC, (byte)'d', (byte)lines, GS, (byte)'V', 0); }

        public byte[] ToBytes() { return bytes.ToArray(); }
    }
}
