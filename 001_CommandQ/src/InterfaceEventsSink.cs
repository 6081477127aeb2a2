/*
 * Subscribes itself to a COM connection point when built and hands ready-state and home-provider
 * events to callbacks reached through weak references. It unsubscribes once, through Dispose or
 * the finalizer.
 */
using System;
using MbnApi;

namespace CommandQ
{
    /// <summary>
    /// Forwards COM interface events (ready state, home provider) to delegates. Like
    /// InterfaceManagerEventsSink, the delegates are held only weakly, so the owner keeps them.
    /// </summary>
    public class InterfaceEventsSink : IMbnInterfaceEvents, IDisposable
    {
        /// <summary>
        /// If the owner lets the delegate be collected, TryGetTarget fails and the event is dropped
        /// without error; a null callback behaves the same.
        /// </summary>
        private WeakReference<OnReadyStateChangeHandler> m_ReadyStateCallback;
        private WeakReference<OnHomeProviderAvailableHandler> m_HomeProviderCallback;

        private IConnectionPoint m_ConnectionPoint;
        /// <summary>
        /// Nonzero only while subscribed; Dispose zeroes it, so repeated calls do nothing.
        /// </summary>
        private uint m_AdviseCookie;

        public InterfaceEventsSink(OnReadyStateChangeHandler readyStateCallback, OnHomeProviderAvailableHandler homeProviderCallback, IConnectionPoint connectionPoint)
        {
            m_ReadyStateCallback = new WeakReference<OnReadyStateChangeHandler>(readyStateCallback);
            m_HomeProviderCallback = new WeakReference<OnHomeProviderAvailableHandler>(homeProviderCallback);
            m_ConnectionPoint = connectionPoint;
            // Callbacks are stored before Advise, since events may be delivered from this call on.
            m_ConnectionPoint.Advise(this, out m_AdviseCookie);
        }

        ~InterfaceEventsSink()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (m_AdviseCookie != 0)
            {
                m_ConnectionPoint.Unadvise(m_AdviseCookie);
                m_AdviseCookie = 0;
            }
        }

        public void OnReadyStateChange(IMbnInterface newInterface)
        {
            OnReadyStateChangeHandler readyStateCallback;
            // The strong local keeps the target alive for the whole call, even if a collection
            // runs meanwhile.
            if (m_ReadyStateCallback.TryGetTarget(out readyStateCallback))
                readyStateCallback(newInterface);
        }

        public void OnHomeProviderAvailable(IMbnInterface newInterface)
        {
            OnHomeProviderAvailableHandler homeProviderCallback;
            if (m_HomeProviderCallback.TryGetTarget(out homeProviderCallback))
                homeProviderCallback(newInterface);
        }
    }
}
