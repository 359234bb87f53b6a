using System;
using System.IO;

namespace DotFi {

    /// <summary>
    /// Console start: sets the FI value of the DOT unit on the named serial port.
    /// </summary>
    public static class Program {

        /// <summary>Set by Ctrl+C; Configure then returns Cancelled and closes the port.</summary>
        private static volatile bool cancelRequested;

        /// <summary>
        /// Exits 0 when the unit confirms the value, non-zero for every other outcome or error.
        /// </summary>
        public static int Main( string[] args ) {
            int value;
            if( args.Length != 2 || !int.TryParse( args[ 1 ], out value ) ) {
                Console.Error.WriteLine( "Usage: dotnet run --project src -- PORT VALUE   (e.g. /dev/ttyUSB0 500, COM3 500)" );
                return 2;
            }
            Console.CancelKeyPress += ( sender, e ) => { e.Cancel = true; cancelRequested = true; };
            try {
                Result result = Protocol.Configure( new SerialTransport( args[ 0 ] ), value,
                        () => cancelRequested, Console.WriteLine, 3000 );
                Console.WriteLine( result.Outcome );
                return result.Outcome == Outcome.Confirmed ? 0 : 1;
            }
            catch( Exception e ) when( e is ArgumentException || e is IOException ||
                    e is UnauthorizedAccessException || e is InvalidOperationException ) {
                Console.Error.WriteLine( e.Message );
                return 1;
            }
        }
    }
}
