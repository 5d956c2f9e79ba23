using System;

namespace CyveLia.Datafeed.Diagnostics
{
  /// <summary>        
  /// Performance statistics for the connection and the dispatch queues    
  /// </summary>
  /// <remarks>
  /// This class provides performance statistics for the connection and the dispatch queues. See 
  /// the Performance Profile Monitoring online documentation for more information.
  /// </remarks>
	public class ConsumerPerformance : IDisposable
	{
    /// <summary>
    /// Holds the consumer by reference, so every property reads the live consumer values at call
    /// time rather than a snapshot taken here.
    /// </summary>
    public ConsumerPerformance(RTConsumer consumer)
    {
      consumer_ = consumer;
    }

    #region IDisposable Members

    protected virtual void Dispose( Boolean disposing ) 
    { 
      // Only explicit Dispose calls pass true, so a finalizer path in a derived type skips managed
      // cleanup.
      if (disposing)
      {
        DisposeInstance();
      }
    }

    public void Dispose()
    {
      Dispose(true);  
      // No finalizer is declared here; this call only spares finalization work for derived types
      // that add one.
      System.GC.SuppressFinalize(this);
    }
    #endregion  

    /// <summary>
    /// The number of messages that are currently in the receive queue but not yet dispatched.
    /// </summary>
    public UInt32 MessageQueueSize
    {
      get { return consumer_.MessageQueueSize; }
    }

    /// <summary>
    /// The average age (in milliseconds) of the messages received so far by this consumer.
    /// </summary>
    /// <remarks>
    /// The &quot;age&quot; of a message is measured from when it is added to the receive queue until 
    /// it is removed from the queue and passed to the user.
    /// </remarks>
    public Double AverageMessageAge
    {
      get { return consumer_.AverageMessageAge; }
    }

    /// <summary>
    /// The number of messages that have been dispatched to the user by this consumer.
    /// </summary>
    public UInt64 MessagesDispatched
    {
      get { return consumer_.MessagesDispatched; }
    }

    /// <summary>
    /// Set the user callback time threshold.
    /// </summary>
    /// <remarks>
    /// Allows specifying the user callback time (in milliseconds) threshold before the dispatcher logs a warning.
    /// </remarks>
    public UInt32 UserHandlerTimeThreshold
    {
      get { return consumer_.UserHandlerTimeThreshold; }
      // Writes straight through to the consumer, so the new threshold applies to later callbacks
      // without any further call here.
      set { consumer_.UserHandlerTimeThreshold = value; }
    }

    /// <summary>
    /// The average duration (in milliseconds) of user's callbacks.
    /// </summary>
    /// <remarks>
    /// This number does not include any library level processing as it calculated at the library level in the callback for protocol data.
    /// </remarks>
    public Double AverageUserHandlerTime
    {
      get { return consumer_.AverageUserHandlerTime; }
    }

    /// <summary>
    /// The total number of user's callbacks made so far.
    /// </summary>
    public UInt64 UserHandlerCallCount
    {
      get { return consumer_.UserHandlerCallCount; }
    }

    private RTConsumer consumer_;

    /// <summary>
    /// Releases nothing, because this class owns no resources of its own and never disposes the
    /// consumer it wraps.
    /// </summary>
    private void DisposeInstance()
	{
	}
	}
}
