/*
 * Carries an ErrType code alongside the exception message, for callers to read back.
 */
using System;

namespace FirmUpdate
{
    class ErrException : Exception
    {
        public ErrException(string message, ErrType errType)
            : base(message)
        {
            Error = errType;
        }

        public ErrType Error { get; set; }
    }
}
