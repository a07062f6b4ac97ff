/*
 * Creates a periodic timer for a given period, so timer implementations can be swapped.
 */
using System;

namespace TELTATRO.Messaging.Core.Threading;

public interface IPeriodicTimerFactory
{
   IPeriodicTimer CreateTimer(TimeSpan period);
}
