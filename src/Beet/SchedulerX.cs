/*
 * Runs one action once after a delay; scheduling again or cancelling disposes the pending timer.
 */
using System;
using System.Threading;

namespace Beet
{
  class SchedulerX
  {
    private Timer _timer;

    public void Schedule( Action action, TimeSpan interval )
    {
      // A period of -1 ms disables repetition, so the timer fires only once.
      SetTimer( new Timer( Execute, action, interval, TimeSpan.FromMilliseconds( -1d ) ) );
    }

    public void Cancel()
    {
      SetTimer( null );
    }

    private void SetTimer( Timer newTimer )
    {
      Timer oldTimer = null;
      lock( this )
      {
        oldTimer = _timer;
        _timer = newTimer;
      }
      // The swap happens under the lock; disposal happens after it is released.
      if( oldTimer != null ) oldTimer.Dispose();
    }

    private void Execute( object action )
    {
      ( action as Action )();
    }
  }
}
