/*
 * Outcome of a connect attempt, fixed at construction because the setters are private: success, a
 * message, and the exception behind a failure (null when none is given).
 */
using System;

namespace MIVITIX_CM_Common
{
    public class ConnectResponse
    {
        public ConnectResponse(bool success, string message, Exception exception = null)
        {
            Success   = success;
            Message   = message;
            Exception = exception;
        }

        public bool Success { get; private set; }
        public string Message { get; private set; }
        public Exception Exception { get; private set; }
    }
}
