/*
 * Contract for the current date; Clock returns the local date at midnight.
 */
using System;

namespace VALMEBEX.Update.Common.Framework
{
    public interface IClock
    {
        DateTime Today { get; }
    }
}
