using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DotFi {

    /// <summary>
    /// Outcome of one configuration attempt, with the device output that was graded.
    /// </summary>
    public sealed class Result {
        /// <summary>Grading of the response.</summary>
        public Outcome Outcome;
        /// <summary>Verbatim device output.</summary>
        public string Response;

        public Result( Outcome outcome, string response ) { Outcome = outcome; Response = response; }
    }

    /// <summary>
    /// Transport-independent logic: command string, response grading and the configure
    /// sequence. Kept free of UI and serial types so a fake <see cref="ITransport"/> can
    /// exercise the full flow.
    /// </summary>
    public static class Protocol {

        /// <summary>
        /// Command line for the requested value.
        /// </summary>
        public static string Command( int value ) {
            if( value < 1 || value > 9999 ) {
                throw new ArgumentOutOfRangeException( "value", "FI must be from 1 to 9999 milliseconds." );
            }
            return "FI " + value.ToString( CultureInfo.InvariantCulture ) + "\r";
        }

        private static readonly Regex WrongParamPattern   = new Regex( "\\bwrong[^\\S\\r\\n]+parameter\\b", RegexOptions.IgnoreCase );
        /// <summary>
        /// A status line must stand alone: only spaces or tabs may surround "FI: N msec" up to a
        /// line break or the end, so a line-anchored match ignores the value inside other text.
        /// </summary>
        private static readonly Regex FiStatusFullPattern = new Regex( "(?:^|[\\r\\n])[^\\S\\r\\n]*FI:[^\\S\\r\\n]*([0-9]+)[^\\S\\r\\n]*(?:msec|ms)[^\\S\\r\\n]*(?=[\\r\\n]|$)", RegexOptions.IgnoreCase );
        private static readonly Regex UnknownCommandPattern  = new Regex( "unknown\\s*command", RegexOptions.IgnoreCase );

        /// <summary>
        /// Grade a response. "wrong parameter" is matched first, then "unknown command".
        /// Confirmation requires at least one status line <c>FI: N msec</c> (or <c>ms</c>),
        /// and every such line must report N equal to the requested value. Without a status
        /// line the outcome is Unconfirmed.
        /// </summary>
        public static Outcome Classify( string response, int requested ) {
            // Order matters: an error text wins over any status line that may also be present.
            if( WrongParamPattern.IsMatch( response ) ) {
                return Outcome.WrongParameter;
            }
            if( UnknownCommandPattern.IsMatch( response ) ) {
                return Outcome.Rejected;
            }
            MatchCollection matches = FiStatusFullPattern.Matches( response );
            if( matches.Count == 0 ) {
                return Outcome.Unconfirmed;
            }
            // One mismatching status line outweighs any matching ones, so echoes of an old value
            // downgrade the result.
            foreach( Match match in matches ) {
                int parsed;
                // A value too long for int fails TryParse and counts as a different value, not as
                // confirmation.
                if( !int.TryParse( match.Groups[ 1 ].Value, out parsed ) || parsed != requested ) {
                    return Outcome.DifferentValue;
                }
            }
            return Outcome.Confirmed;
        }

        /// <summary>
        /// Configure the unit by sending the FI command. Stops listening once a complete,
        /// gradable response has gone quiet, at <paramref name="timeoutMs"/>, or when
        /// cancellation is requested. The transport is always closed.
        /// </summary>
        public static Result Configure( ITransport transport, int value, Func<bool> cancelled,
                Action<string> log, int timeoutMs ) {
            string command = Command( value );
            // Every return path, including cancellation before Open, disposes the transport.
            using( transport ) {
                if( cancelled() ) {
                    return new Result( Outcome.Cancelled, "" );
                }
                transport.Open();
                log( "Port opened: 115200 baud, 8 data bits, no parity, 1 stop bit, no flow control." );
                // Let the line settle after opening.
                System.Threading.Thread.Sleep( 200 );
                if( cancelled() ) {
                    return new Result( Outcome.Cancelled, "" );
                }

                // Drops stale input so only the reply to this command is graded.
                transport.DiscardInput();
                transport.Write( command );
                log( "TX  " + command.TrimEnd( '\r' ) );

                var response = new StringBuilder();
                using( var receiveLog = new ReceiveLog( log ) ) {
                    var stopwatch = Stopwatch.StartNew();
                    // Only read once response is non-empty, and that always sets it first, so the
                    // zero start is never used for the quiet test.
                    long lastDataTime = 0;

                    // With timeoutMs at zero or below, nothing is read and the result is graded on
                    // an empty response, giving Unconfirmed.
                    while( stopwatch.ElapsedMilliseconds < timeoutMs ) {
                        if( cancelled() ) {
                            return new Result( Outcome.Cancelled, response.ToString() );
                        }

                        string chunk = transport.ReadAvailable();
                        if( !string.IsNullOrEmpty( chunk ) ) {
                            response.Append( chunk );
                            // Bound the receive buffer.
                            if( response.Length > 65536 ) {
                                // Throwing here still disposes the transport through the outer
                                // using.
                                throw new InvalidOperationException( "Too much serial output. Check that this is the DOT configuration port." );
                            }
                            receiveLog.Append( chunk );
                            lastDataTime = stopwatch.ElapsedMilliseconds;
                        }

                        // Stop once a complete line has been received, the line has gone
                        // quiet and the response can be graded.
                        if( response.Length > 0 &&
                            stopwatch.ElapsedMilliseconds - lastDataTime >= 250 ) {
                            // A trailing partial line would still be growing, so quiet time alone
                            // is not enough to stop.
                            char last = response[ response.Length - 1 ];
                            if( ( last == '\r' || last == '\n' ) &&
                                Classify( response.ToString(), value ) != Outcome.Unconfirmed ) {
                                break;
                            }
                        }
                        System.Threading.Thread.Sleep( 30 );
                    }

                    // Reached on timeout or on the early break; grading is repeated on the full
                    // text.
                    return new Result( Classify( response.ToString(), value ), response.ToString() );
                }
            }
        }

        /// <summary>
        /// Receive log that reports the device output one complete line at a time. Empty
        /// lines are dropped, a trailing partial line is flushed by <see cref="Dispose"/>.
        /// </summary>
        private sealed class ReceiveLog : IDisposable {
            private readonly Action<string> log;
            private readonly StringBuilder line = new StringBuilder();

            public ReceiveLog( Action<string> log ) { this.log = log; }

            public void Append( string chunk ) {
                foreach( char c in chunk ) {
                    // A CRLF pair gives an empty line between the two characters, which Flush
                    // drops.
                    if( c == '\r' || c == '\n' ) {
                        Flush();
                    }
                    else {
                        line.Append( c );
                    }
                }
            }

            private void Flush() {
                if( line.Length == 0 ) {
                    return;
                }
                log( "RX  " + line.ToString() );
                line.Clear();
            }

            public void Dispose() { Flush(); }
        }
    }
}
