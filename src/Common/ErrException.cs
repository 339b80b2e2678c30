/*
 * Exception that carries an ErrType code, which TaskHelper.DoTest reports as the failing step's
 * result.
 */
using System;

namespace FirmUpdate.Common
{
    class ErrException:Exception
    {
        public ErrException(string message, ErrType errType)
            : base(message)
        {
            Error = errType;
        }
            

        public ErrType Error { get; set; }
    }
}
