/*
 * Collects the notifications the service sends to a registered client, so tests can wait for one
 * event or count them all. Client and radio events share one queue keyed by a 64-bit value. Client
 * masks are stored as they are, and radio masks are shifted left by 32. The service calls this
 * object back over the IPC channel that ServiceHost registers. The assembly attribute runs tests
 * one at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using UwbInterface;
using UwbComplianceInterface;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace UwbService.Tests
{
    /// <summary>
    /// A client's sink: records every notification, and answers UWB_NOTIFY_CABLEASSOCIATE_DEVICE
    /// with Reply.
    /// </summary>
    public class TestSink : MarshalByRefObject, IUwbClientSink, IUwbRadioEventsSink
    {
        /// <summary>
        /// Filled from the service's callback threads and drained by WaitFor or counted by tests.
        /// The BlockingCollection handles both sides.
        /// </summary>
        public readonly BlockingCollection<Tuple<ulong, object>> Events = new BlockingCollection<Tuple<ulong, object>>();
        public object Reply;

        public Guid ClientId { get; } = Guid.NewGuid();

        public object OnEventCallBack(UWB_CLIENT_NOTIFY_EVENT eventMask, object obj)
        {
            Events.Add(Tuple.Create((ulong)eventMask, obj));
            // Only the cable-associate event returns Reply to the service; every other event gets
            // null.
            return eventMask == UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEASSOCIATE_DEVICE ? Reply : null;
        }

        public object OnRadioEventCallBack(UWB_RADIO_NOTIFY_EVENT eventMask, object obj)
        {
            Events.Add(Tuple.Create((ulong)eventMask << 32, obj));
            return null;
        }

        /// <summary>
        /// A null lease keeps this object alive for as long as the service holds a reference to it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Waits for the next notification of that event, dropping the others; null if none came.
        /// </summary>
        public Tuple<ulong, object> WaitFor(UWB_CLIENT_NOTIFY_EVENT e, int ms = 10000)
        {
            return WaitFor((ulong)e, ms);
        }

        public Tuple<ulong, object> WaitFor(UWB_RADIO_NOTIFY_EVENT e, int ms = 10000)
        {
            return WaitFor((ulong)e << 32, ms);
        }

        Tuple<ulong, object> WaitFor(ulong e, int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            Tuple<ulong, object> t;
            // Takes and discards events until one matches the key exactly, or the remaining time
            // drops to zero. A zero timeout still returns an event that is already queued.
            // Discarded events are gone for later waits, and an event with several bits set never
            // equals a single-bit key.
            while (Events.TryTake(out t, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                if (t.Item1 == e)
                    return t;
            }
            return null;
        }
    }
}
