/*
 * Unit tests pin Protocol's behaviour by replacing the serial port with a scripted transport.
 * FakeTransport hands out one queued chunk per read, then empty strings, and records writes,
 * opening and disposal. This lets tests check what Configure sent and that it disposed the
 * transport on each path tested. Classify and Command are tested directly on plain values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace DotFi.Tests {

    /// <summary>
    /// Stands in for the serial port: hands out the given chunks one read at a time and
    /// records what Protocol does to it.
    /// </summary>
    internal sealed class FakeTransport : ITransport {
        /// <summary>
        /// Each ReadAvailable dequeues exactly one entry, so a reply split over entries arrives
        /// across several reads.
        /// </summary>
        public readonly Queue<string> Chunks = new Queue<string>();
        public readonly StringBuilder Written = new StringBuilder();
        public bool Opened;
        public bool Disposed;

        public void Open() { Opened = true; }
        /// <summary>
        /// A no-op, so queued chunks survive and are read as the reply after the command.
        /// </summary>
        public void DiscardInput() { }
        public void Write( string command ) { Written.Append( command ); }
        public string ReadAvailable() { return Chunks.Count > 0 ? Chunks.Dequeue() : ""; }
        public void Dispose() { Disposed = true; }
    }

    public class ProtocolTests {

        [Fact]
        public void ConfigureConfirmsTheValueTheUnitReports() {
            var transport = new FakeTransport();
            // The status line is split mid-number over two reads; the Confirmed outcome and the
            // joined RX log line show Configure rejoins them before grading.
            transport.Chunks.Enqueue( "FI: 5" );
            transport.Chunks.Enqueue( "00 msec\r\n" );
            var log = new List<string>();

            Result result = Protocol.Configure( transport, 500, () => false, log.Add, 3000 );

            Assert.Equal( Outcome.Confirmed, result.Outcome );
            Assert.Equal( "FI 500\r", transport.Written.ToString() );
            Assert.Contains( "TX  FI 500", log );
            Assert.Contains( "RX  FI: 500 msec", log );
            Assert.True( transport.Disposed );
        }

        [Fact]
        public void ConfigureCancelledBeforeOpenNeverOpensAndDisposes() {
            var transport = new FakeTransport();

            Result result = Protocol.Configure( transport, 500, () => true, s => { }, 3000 );

            Assert.Equal( Outcome.Cancelled, result.Outcome );
            Assert.False( transport.Opened );
            Assert.True( transport.Disposed );
        }

        [Fact]
        public void ConfigureThrowsOnTooMuchOutputAndStillDisposes() {
            var transport = new FakeTransport();
            // One read of 65537 characters must make Configure throw, yet the transport must still
            // be disposed.
            transport.Chunks.Enqueue( new string( 'x', 65537 ) );

            Assert.Throws<InvalidOperationException>(
                    () => Protocol.Configure( transport, 500, () => false, s => { }, 3000 ) );
            Assert.True( transport.Disposed );
        }

        /// <summary>
        /// Error text outranks a matching status line, text before "FI:" makes a line no status
        /// line, a number too big for int grades as DifferentValue instead of throwing, and "ms"
        /// counts as a unit.
        /// </summary>
        [Theory]
        [InlineData( "wrong parameter\r\nFI: 500 msec\r\n", Outcome.WrongParameter )]
        [InlineData( "unknown command\r\n", Outcome.Rejected )]
        [InlineData( "OK\r\n", Outcome.Unconfirmed )]
        [InlineData( "set FI: 500 msec\r\n", Outcome.Unconfirmed )]
        [InlineData( "FI: 500 msec\r\nFI: 200 msec\r\n", Outcome.DifferentValue )]
        [InlineData( "FI: 99999999999 msec\r\n", Outcome.DifferentValue )]
        [InlineData( "FI: 500 ms\r\n", Outcome.Confirmed )]
        public void ClassifyGradesTheReply( string response, Outcome expected ) {
            Assert.Equal( expected, Protocol.Classify( response, 500 ) );
        }

        /// <summary>
        /// These tests only show that 0 and 10000 both throw.
        /// </summary>
        [Theory]
        [InlineData( 0 )]
        [InlineData( 10000 )]
        public void CommandRejectsValuesOutOfRange( int value ) {
            Assert.Throws<ArgumentOutOfRangeException>( () => Protocol.Command( value ) );
        }
    }
}
