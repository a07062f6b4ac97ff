/*
 * Creates periodic timers for a given period, so that timer creation can be substituted.
 */
using System;

namespace TELTATRO.Messaging.Core.Threading
{
    public interface IPeriodicTimerFactory
    {
        IPeriodicTimer CreateTimer(TimeSpan period);
    }
}
