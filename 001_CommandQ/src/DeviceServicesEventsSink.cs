/*
 * Subscribes itself to a COM connection point when built and passes each device-service completion
 * event (open session, close session, query) unchanged to the delegate given for it. The advise
 * cookie is its only changing state: nonzero while subscribed, and reset to zero when Dispose or
 * the finalizer unsubscribes.
 */
using System;
using MbnApi;

namespace CommandQ
{
    /// <summary>
    /// Forwards the device-service command events to delegates. The delegates are held strongly,
    /// so a sink created for one command keeps its callbacks alive until it is disposed.
    /// </summary>
    public class DeviceServicesEventsSink : IMbnDeviceServicesEvents, IDisposable
    {
        private readonly OnOpenCommandSessionCompleteHandler m_OpenCallback;
        private readonly OnCloseCommandSessionCompleteHandler m_CloseCallback;
        private readonly OnQueryCommandCompleteHandler m_QueryCallback;

        private IConnectionPoint m_ConnectionPoint;
        /// <summary>
        /// Zero means not subscribed, so a second Dispose, or the finalizer after Dispose, skips
        /// Unadvise.
        /// </summary>
        private uint m_AdviseCookie;

        public DeviceServicesEventsSink(OnOpenCommandSessionCompleteHandler openCallback, OnCloseCommandSessionCompleteHandler closeCallback,
            OnQueryCommandCompleteHandler queryCallback, IConnectionPoint connectionPoint)
        {
            m_OpenCallback = openCallback;
            m_CloseCallback = closeCallback;
            m_QueryCallback = queryCallback;
            m_ConnectionPoint = connectionPoint;
            // Events can arrive from this call on, so the callbacks are stored before it.
            m_ConnectionPoint.Advise(this, out m_AdviseCookie);
        }

        ~DeviceServicesEventsSink()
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

        public void OnOpenCommandSessionComplete(IMbnDeviceService deviceService, int status, uint requestID)
        {
            // A null callback turns the event into a no-op; the same holds for the other two
            // events.
            m_OpenCallback?.Invoke(deviceService, status, requestID);
        }

        public void OnCloseCommandSessionComplete(IMbnDeviceService deviceService, int status, uint requestID)
        {
            m_CloseCallback?.Invoke(deviceService, status, requestID);
        }

        public void OnQueryCommandComplete(IMbnDeviceService deviceService, uint responseID, Array deviceServiceData, int status, uint requestID)
        {
            m_QueryCallback?.Invoke(deviceService, responseID, deviceServiceData, status, requestID);
        }
    }
}
