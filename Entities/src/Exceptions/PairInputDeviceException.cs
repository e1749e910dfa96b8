/*
 * Exception type that carries only a message and has no inner-exception constructor.
 */
using System;

namespace Entities.Exceptions 
{
    public class PairInputDeviceException : Exception 
    {
        public PairInputDeviceException(string msg) :base(msg)
        {
        }
    }
}
