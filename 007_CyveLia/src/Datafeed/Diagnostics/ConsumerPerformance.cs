/*
 * Exposes performance counters of an RTConsumer, plus a settable handler-time threshold, by
 * forwarding each property to the wrapped consumer. Each accessor calls GC.KeepAlive(this) after
 * the forwarded call, so the wrapper stays reachable until that call finishes. Dispose frees
 * nothing itself; it only suppresses finalization.
 */
using System;
using CyveLia.Datafeed;

namespace CyveLia.Datafeed.Diagnostics
{
  public class ConsumerPerformance : IDisposable
  {
    /// <summary>
    /// The consumer is kept as given, with no null check, so a null argument fails only when a
    /// property is first used.
    /// </summary>
    public ConsumerPerformance(RTConsumer consumer)
    {
      consumer_ = consumer;
    }

    public uint MessageQueueSize
    {
      get
      {
        uint retVal = consumer_.MessageQueueSize;
        GC.KeepAlive(this);
        return retVal;
      }
    }

    public double AverageMessageAge
    {
      get
      {
        double retVal = consumer_.AverageMessageAge;
        GC.KeepAlive(this);
        return retVal;
      }
    }

    public ulong MessagesDispatched
    {
      get
      {
        ulong retVal = consumer_.MessagesDispatched;
        GC.KeepAlive(this);
        return retVal;
      }
    }

    public uint UserHandlerTimeThreshold
    {
      get
      {
        uint retVal = consumer_.UserHandlerTimeThreshold;
        GC.KeepAlive(this);
        return retVal;
      }
      set
      {
        // The value is passed through unchecked.
        consumer_.UserHandlerTimeThreshold = value;
        GC.KeepAlive(this);
      }
    }

    public double AverageUserHandlerTime
    {
      get
      {
        double retVal = consumer_.AverageUserHandlerTime;
        GC.KeepAlive(this);
        return retVal;
      }
    }

    public ulong UserHandlerCallCount
    {
      get
      {
        ulong retVal = consumer_.UserHandlerCallCount;
        GC.KeepAlive(this);
        return retVal;
      }
    }

    /// <summary>
    /// The body is empty, so any cleanup must come from an override.
    /// </summary>
    protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
    {
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
      GC.KeepAlive(this);
    }

    private RTConsumer consumer_;
  }
}
