/*
 * An exception carrying no message or data; its type alone identifies it.
 */
using System;

namespace ObnoVo
{
    internal sealed class TwoGameWindowsException : Exception
    {
        public TwoGameWindowsException() { }
    }
}
