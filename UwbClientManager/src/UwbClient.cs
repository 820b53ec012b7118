/*
 * Wraps one client object, caching its client and radio event sink interfaces and its identifier
 * taken from the client sink. Separate client and radio subscription masks are stored as given and
 * read back by callers.
 */
using System;

using UwbInterface;
using UwbComplianceInterface;

namespace UwbClientManager
{
    public class UwbClient
    {
        Guid                       m_clientId = Guid.Empty;
        IUwbClientSink             m_iUwbClientSink;
        /// <summary>
        /// Both masks start at zero until assigned and are held independently of each other.
        /// </summary>
        ulong                      m_subscribedEventsMask;
        IUwbRadioEventsSink        m_iUwbRadioEventsSink;
        ulong                      m_subscribedEventsMaskRadio;

        public UwbClient(Object client)
        {
            // The object must implement the client sink interface, or the cast yields null and
            // reading ClientId below throws.
            m_iUwbClientSink = client as IUwbClientSink;
            // Stays null when the object lacks the radio sink interface, so the radio sink
            // property can return null.
            m_iUwbRadioEventsSink = client as IUwbRadioEventsSink;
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
