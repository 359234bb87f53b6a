using System;

namespace DotFi {

    /// <summary>
    /// Byte channel to the DOT unit's configuration port, as <see cref="Protocol.Configure"/>
    /// drives it. Disposing closes it.
    /// </summary>
    public interface ITransport : IDisposable {
        /// <summary>Open the channel.</summary>
        void Open();
        /// <summary>Drop any input received so far.</summary>
        void DiscardInput();
        /// <summary>Send the command text as it is.</summary>
        void Write( string command );
        /// <summary>Whatever has arrived since the last call, possibly an empty string.</summary>
        string ReadAvailable();
    }
}
