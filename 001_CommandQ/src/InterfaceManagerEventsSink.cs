/*
 * Relays mobile broadband interface arrival and removal events from a COM connection point to two
 * callbacks. The constructor subscribes with Advise and keeps the cookie it gets back. Dispose,
 * which the finalizer also calls, unsubscribes and zeroes the cookie, so any later call does
 * nothing.
 */
using System;
using MbnApi;

namespace CommandQ {
    public class InterfaceManagerEventsSink : IMbnInterfaceManagerEvents, IDisposable {
        /// <summary>
        /// Only weak references are held, so the sink does not keep the callbacks alive; once a
        /// target has been collected, its event is dropped.
        /// </summary>
        private WeakReference<OnInterfaceArrivalHandler> m_ArrivalCallback;
        private WeakReference<OnInterfaceRemovalHandler> m_RemovalCallback;

        private IConnectionPoint m_ConnectionPoint;
        private uint m_AdviseCookie;

        public InterfaceManagerEventsSink(OnInterfaceArrivalHandler arrivalCallback, OnInterfaceRemovalHandler removalCallback, IConnectionPoint connectionPoint) {
            m_ArrivalCallback = new WeakReference<OnInterfaceArrivalHandler>(arrivalCallback);
            m_RemovalCallback = new WeakReference<OnInterfaceRemovalHandler>(removalCallback);
            m_ConnectionPoint = connectionPoint;
            m_ConnectionPoint.Advise(this, out m_AdviseCookie);
        }

        ~InterfaceManagerEventsSink() {
            Dispose();
        }

        public void Dispose() {
            if (m_AdviseCookie != 0) {
                m_ConnectionPoint.Unadvise(m_AdviseCookie);
                m_AdviseCookie = 0;
            }
        }

        public void OnInterfaceArrival(IMbnInterface newInterface) {
            OnInterfaceArrivalHandler arrivalCallback;
            if (m_ArrivalCallback.TryGetTarget(out arrivalCallback))
                arrivalCallback(newInterface);
        }

        public void OnInterfaceRemoval(IMbnInterface oldInterface) {
            OnInterfaceRemovalHandler removalCallback;
            if (m_RemovalCallback.TryGetTarget(out removalCallback))
                removalCallback(oldInterface);
        }
    }
}
