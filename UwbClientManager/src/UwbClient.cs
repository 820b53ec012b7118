using System;

using UwbInterface;
using UwbComplianceInterface;

namespace UwbClientManager
{
    public class UwbClient
    {
        /// <summary>
        /// Empty only until the constructor copies the id from the sink.
        /// </summary>
        Guid                       m_clientId = Guid.Empty;
        IUwbClientSink             m_iUwbClientSink;
        /// <summary>
        /// Both masks start at zero, meaning no events subscribed, until set.
        /// </summary>
        ulong                      m_subscribedEventsMask;
        IUwbRadioEventsSink        m_iUwbRadioEventsSink;
        ulong                      m_subscribedEventsMaskRadio;

        public UwbClient(Object client)
        {
            IUwbClientSink x = client as IUwbClientSink;
            m_iUwbClientSink = x;
            // The radio sink is optional: a client that does not implement IUwbRadioEventsSink
            // leaves this null.
            IUwbRadioEventsSink x1   = client as IUwbRadioEventsSink;
            m_iUwbRadioEventsSink    = x1;
            // The client object must implement IUwbClientSink; otherwise the cast above yields
            // null and this line throws, so construction fails.
            m_clientId = m_iUwbClientSink.ClientId;
        }

        public Guid ClientId
        {
            get { return m_clientId; }
        }
        public IUwbClientSink  IUwbClientSink
        {
            get { return m_iUwbClientSink; }
        }
        public ulong SubscribedEventsMask
        {
            set { m_subscribedEventsMask = value; }
            get { return m_subscribedEventsMask; }
        }

        public IUwbRadioEventsSink IUwbRadioEventsSink
        {
            get { return m_iUwbRadioEventsSink; }
        }
        public ulong SubscribedEventsMaskRadio
        {
            set { m_subscribedEventsMaskRadio = value; }
            get { return m_subscribedEventsMaskRadio; }
        }

    }
};
