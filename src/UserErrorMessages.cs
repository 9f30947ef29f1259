using System;
using System.IO;

namespace PasscodeGen
{
    /// <summary>
    /// Converts raw exceptions into short, end-user-readable messages for
    /// MessageBox-style popups. An InvalidDataException keeps its own
    /// message; anything else gets a friendly generic message.
    /// </summary>
    public static class UserErrorMessages
    {
        /// <summary>
        /// The checks are tested in order, so a more specific type must come before its base type.
        /// FileNotFoundException is an IOException and gets the port message.
        /// ObjectDisposedException is an InvalidOperationException, so listing both only matters
        /// for the wording.
        /// </summary>
        public static string Friendly(Exception ex)
        {
            // Only this exception type lets its own text reach the user, so it is the one meant to
            // carry user-facing messages.
            if (ex is InvalidDataException) return ex.Message;
            if (ex is TimeoutException) return "The transceiver did not respond in time. Check the connection and try again.";
            if (ex is UnauthorizedAccessException) return "The COM port could not be opened. It may be in use by another program.";
            if (ex is IOException) return "A communication problem occurred with the COM port. Check the cable and connection.";
            if (ex is ObjectDisposedException || ex is InvalidOperationException)
                return "The connection was closed before the operation finished.";
            if (ex is NullReferenceException || ex is IndexOutOfRangeException
                || ex is ArgumentOutOfRangeException || ex is FormatException)
                return "An unexpected internal error occurred. Please try again.";
            return "An unexpected error occurred. Please try again.";
        }
    }
}
