/*
 * Exception carrying only a message, thrown when a transfer's safety checks fail mid-run.
 */
using System;

namespace Kitbag;

internal sealed class KitbagSafetyException : Exception
{
    public KitbagSafetyException(string message)
        : base(message)
    {
    }
}
