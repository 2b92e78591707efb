/*
 * Declares an exception type that adds no data or message to Exception.
 */
using System;

namespace VelvoBex.Core.Exceptions
{
    public class InvalidHeaderLengthException : Exception
    {
        public InvalidHeaderLengthException()
            : base()
        {

        }
    }
}
