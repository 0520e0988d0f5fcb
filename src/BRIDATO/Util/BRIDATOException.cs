/*
 * Exception that carries only a message, with no inner exception.
 */
using System;

namespace BRIDATO.Util
{
    public class BRIDATOException : Exception
    {
        public BRIDATOException(string message) : base(message)
        {
        }
    }
}
