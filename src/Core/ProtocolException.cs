/*
 * Signals malformed packet data, such as an out-of-range axis byte in QuaternionPacking.Read.
 */
using System;

namespace BrutalistickMP.Core;

public sealed class ProtocolException : Exception
{
    public ProtocolException(string message) : base(message) { }
}
