/*
 * Declares an internal delegate type for handlers taking an object and EventArgs.
 */
using System;

namespace EventHandling
{
    /// <summary>
    /// Internal, so only code in this assembly can reference it.
    /// </summary>
    internal delegate void UnitEventHandler(object units, EventArgs e);
}
