namespace DotFi {

    /// <summary>
    /// Grading of the device's reply to an FI command.
    /// </summary>
    public enum Outcome {
        /// <summary>Every status line <c>FI: N msec</c> reports the requested value.</summary>
        Confirmed,
        /// <summary>A status line reports another value.</summary>
        DifferentValue,
        /// <summary>No status line and no error text: the value was not confirmed.</summary>
        Unconfirmed,
        /// <summary>The device answered "wrong parameter".</summary>
        WrongParameter,
        /// <summary>The device answered "unknown command".</summary>
        Rejected,
        /// <summary>Cancellation was requested before a reply was graded.</summary>
        Cancelled
    }
}
