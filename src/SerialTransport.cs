/*
 * Adapts a named serial port to ITransport with fixed 115200 8-N-1 settings, no handshake and DTR
 * and RTS low; Configure opens it, discards stale input, writes the command, polls for replies,
 * then disposes it.
 */
using System.IO.Ports;
using System.Text;

namespace DotFi {
    /// <summary>
    /// Thin wrapper around <see cref="SerialPort"/>. Opens with DTR and RTS forced low.
    /// </summary>
    public sealed class SerialTransport : ITransport {
        private readonly SerialPort port;

        public SerialTransport( string name ) {
            // 115200 8-N-1, no flow control.
            port = new SerialPort( name, 115200, Parity.None, 8, StopBits.One );
            port.Handshake = Handshake.None;
            port.DtrEnable = false;
            port.RtsEnable = false;
            port.Encoding = Encoding.ASCII;
            port.ReadTimeout = 100;
            port.WriteTimeout = 1500;
        }

        public void Open() { port.Open(); }
        public void DiscardInput() { port.DiscardInBuffer(); }
        public void Write( string command ) { port.Write( command ); }
        /// <summary>
        /// Returns only what is already buffered, possibly empty, so Configure's loop polls it
        /// every 30 ms.
        /// </summary>
        public string ReadAvailable() { return port.ReadExisting(); }
        public void Dispose() { port.Dispose(); }
    }
}
