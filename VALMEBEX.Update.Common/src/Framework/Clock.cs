/*
 * IClock implementation that returns DateTime.Today, the local current date with its time set to
 * zero.
 */
using System;

namespace VALMEBEX.Update.Common.Framework
{
    public class Clock : IClock
    {
        public DateTime Today
        {
            get { return DateTime.Today; }
        }
    }
}
