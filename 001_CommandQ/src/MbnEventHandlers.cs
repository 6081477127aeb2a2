/*
 * Each delegate mirrors one MBN COM event method parameter for parameter, so the sinks pass their
 * arguments straight through. DeviceServicesEventsSink uses the three command-session delegates
 * and InterfaceEventsSink the ready-state and home-provider ones.
 */
using System;
using MbnApi;

namespace CommandQ
{
    // The callbacks the MBN event sinks forward their COM events to.
    public delegate void OnInterfaceArrivalHandler(IMbnInterface newInterface);
    public delegate void OnInterfaceRemovalHandler(IMbnInterface oldInterface);
    public delegate void OnReadyStateChangeHandler(IMbnInterface newInterface);
    public delegate void OnHomeProviderAvailableHandler(IMbnInterface newInterface);
    public delegate void OnInterfaceCapabilityAvailableHandler(IMbnInterface newInterface);
    public delegate void OnOpenCommandSessionCompleteHandler(IMbnDeviceService deviceService, int status, uint requestId);
    public delegate void OnCloseCommandSessionCompleteHandler(IMbnDeviceService deviceService, int status, uint requestId);
    /// <summary>
    /// deviceServiceData arrives as an untyped Array, just as the COM event delivers it.
    /// </summary>
    public delegate void OnQueryCommandCompleteHandler(IMbnDeviceService deviceService, uint responseId, Array deviceServiceData, int status, uint requestId);
}
