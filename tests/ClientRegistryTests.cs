/*
 * Exercises UwbClientManager in process through IUWBClientMW. The tests cover registration, event
 * masks set by replace or union, unsubscribing, unregistering, and delivery of a notification only
 * to clients whose mask shares a bit with the event. Registry changes are themselves announced to
 * other clients as NODE_MODIFIED and NODE_OFFLINE notifications carrying text. Notify blocks until
 * the manager's static ThreadFunctionDone reports the pass for its own event and marker, so a
 * check made afterwards that an event did not arrive is meaningful.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;
using UwbInterface;
using Manager = UwbClientManager.UwbClientManager;

namespace UwbService.Tests
{
    /// <summary>
    /// The client registry of UwbClientManager, used in process as IUWBClientMW.
    /// </summary>
    public class ClientRegistryTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test has its own Manager;
        /// NotifyClients and ThreadFunctionDone are reached through the type, not through this
        /// instance.
        /// </summary>
        readonly IUWBClientMW m_mw = new Manager();

        /// <summary>
        /// Delivers one notification and waits until its pass over the clients is done.
        /// </summary>
        static void Notify(UWB_CLIENT_NOTIFY_EVENT e, object obj)
        {
            ManualResetEvent done = new ManualResetEvent(false);
            // Passes for other notifications, such as registration messages, also raise the event;
            // only the pass whose mask and object match this call releases the wait. Boxed ints
            // compare by value through Equals.
            UwbClientManager.ThreadFunctionDoneHandler h = (mask, res) => { if (mask == e && obj.Equals(Marker)) done.Set(); };
            Manager.ThreadFunctionDone += h;
            // Marker is set before NotifyClients, so the matching pass cannot finish before the
            // handler can recognise it.
            Marker = obj;
            _ = Manager.NotifyClients(e, obj);
            Assert.True(done.WaitOne(5000));
            Manager.ThreadFunctionDone -= h;
        }
        static object Marker;

        static bool Got(TestSink s, UWB_CLIENT_NOTIFY_EVENT e, object obj)
        {
            // Searches a snapshot of the sink's events and compares the event as the ulong stored
            // in Item1.
            return s.Events.ToArray().Any(t => t.Item1 == (ulong)e && Equals(t.Item2, obj));
        }

        /// <summary>
        /// REPLACE makes mask the client's whole subscription.
        /// </summary>
        TestSink Register(ulong mask)
        {
            TestSink s = new TestSink();
            Assert.True(m_mw.UWB_RegisterClient(s));
            Assert.True(m_mw.UWB_SubscribeEvents(s.ClientId, mask, EventSubscriptionMode.UWB_ESM_REPLACE));
            return s;
        }

        [Fact]
        public void RegisterAnnouncesTheClientAndRefusesDuplicatesAndNonSinks()
        {
            TestSink a = Register((ulong)UWB_CLIENT_NOTIFY_EVENT.UWB_CLIENT_NOTIFY_NODE_MODIFIED);
            TestSink b = new TestSink();
            Assert.True(m_mw.UWB_RegisterClient(b));
            // Delivery is asynchronous, so the test waits up to 5 s for the announcement of b to
            // reach a.
            Assert.True(ServiceHost.Until(() => Got(a, UWB_CLIENT_NOTIFY_EVENT.UWB_CLIENT_NOTIFY_NODE_MODIFIED, string.Format("Client {0} registered", b.ClientId)), 5000));

            // A second registration of the same sink fails, and subscribers are told the client
            // exists.
            Assert.False(m_mw.UWB_RegisterClient(b));
            Assert.Equal("Failed to register UWB client: client exists", m_mw.GetLastErrorMessage());
            Assert.True(ServiceHost.Until(() => Got(a, UWB_CLIENT_NOTIFY_EVENT.UWB_CLIENT_NOTIFY_NODE_MODIFIED, string.Format("Client {0} exists", b.ClientId)), 5000));

            // Anything that is not an IUwbClientSink is refused.
            Assert.False(m_mw.UWB_RegisterClient(new object()));
            Assert.Equal("Failed to register UWB client: does not support interface IUwbClientSink", m_mw.GetLastErrorMessage());
            _ = m_mw.UWB_UnRegisterClient(a.ClientId);
            _ = m_mw.UWB_UnRegisterClient(b.ClientId);
        }

        [Fact]
        public void NotificationsReachExactlyTheClientsWhoseMaskOverlaps()
        {
            const UWB_CLIENT_NOTIFY_EVENT busy = UWB_CLIENT_NOTIFY_EVENT.UWB_CLIENT_NOTIFY_CHANNEL_IS_BUSY;
            const UWB_CLIENT_NOTIFY_EVENT stopped = UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_SERVICE_STOPPED;
            TestSink a = Register((ulong)busy);
            TestSink b = Register((ulong)stopped);

            // UNION adds busy to b's existing stopped mask, so b then hears both events while a
            // hears only busy.
            Assert.True(m_mw.UWB_SubscribeEvents(b.ClientId, (ulong)busy, EventSubscriptionMode.UWB_ESM_UNION));
            Notify(busy, 1);
            Notify(stopped, 2);
            Assert.True(Got(a, busy, 1) && !Got(a, stopped, 2));
            Assert.True(Got(b, busy, 1) && Got(b, stopped, 2));

            // REPLACE cuts b back to stopped alone, and a's mask becomes empty, so busy 3 reaches
            // nobody.
            Assert.True(m_mw.UWB_SubscribeEvents(b.ClientId, (ulong)stopped, EventSubscriptionMode.UWB_ESM_REPLACE));
            Assert.True(m_mw.UWB_UnsubscribeEvents(a.ClientId, (ulong)busy));
            Notify(busy, 3);
            Assert.False(Got(a, busy, 3) || Got(b, busy, 3));

            Assert.True(m_mw.UWB_UnsubscribeAllEvents(b.ClientId));
            Notify(stopped, 4);
            Assert.False(Got(b, stopped, 4));

            // Each call with an unregistered id fails and sets its own message;
            // UWB_UnsubscribeAllEvents reports with the same text as UWB_UnsubscribeEvents.
            Guid unknown = Guid.NewGuid();
            Assert.False(m_mw.UWB_SubscribeEvents(unknown, 1, EventSubscriptionMode.UWB_ESM_UNION));
            Assert.Equal("Failed to subscribe UWB client for events: client not found", m_mw.GetLastErrorMessage());
            Assert.False(m_mw.UWB_UnsubscribeEvents(unknown, 1));
            Assert.Equal("Failed to unsubscribe UWB client for events: client not found", m_mw.GetLastErrorMessage());
            Assert.False(m_mw.UWB_UnsubscribeAllEvents(unknown));
            Assert.Equal("Failed to unsubscribe UWB client for events: client not found", m_mw.GetLastErrorMessage());
            _ = m_mw.UWB_UnRegisterClient(a.ClientId);
            _ = m_mw.UWB_UnRegisterClient(b.ClientId);
        }

        [Fact]
        public void UnregisteredClientGetsNothingMoreAndOthersHearItGoOffline()
        {
            const UWB_CLIENT_NOTIFY_EVENT offline = UWB_CLIENT_NOTIFY_EVENT.UWB_CLIENT_NOTIFY_NODE_OFFLINE;
            TestSink a = Register((ulong)offline);
            TestSink b = Register((ulong)offline);
            Assert.True(m_mw.UWB_UnRegisterClient(b.ClientId));
            // The remaining client hears the unregistration as NODE_OFFLINE, with the text carried
            // in Item2.
            Assert.Equal(string.Format("Client {0} unregistered", b.ClientId), a.WaitFor(offline).Item2);
            Notify(offline, 5);
            Assert.False(Got(b, offline, 5));
            Assert.False(m_mw.UWB_UnRegisterClient(b.ClientId));
            Assert.Equal("Failed to unregister UWB client: client not found", m_mw.GetLastErrorMessage());
            _ = m_mw.UWB_UnRegisterClient(a.ClientId);
        }

        [Fact]
        public void ShowUiReachesTheSubscribedClientsWithThePage()
        {
            TestSink a = Register((ulong)UWB_CLIENT_NOTIFY_EVENT.UWB_CLIENT_NOTIFY_SHOW_UI);
            // The page number, 3, arrives as the notification's object.
            m_mw.ShowUi(3);
            Assert.Equal(3, a.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_CLIENT_NOTIFY_SHOW_UI).Item2);
            _ = m_mw.UWB_UnRegisterClient(a.ClientId);
        }
    }
}
