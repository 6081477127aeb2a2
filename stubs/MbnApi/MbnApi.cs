// Stand-in for the Windows Mobile Broadband API (the MbnApi COM interop served by WwanSvc).
// Only the types and members that the programs call are here; they act on the simulated module
// that SimulatedModule reads from the module file.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace MbnApi
{
    public enum MBN_READY_STATE
    {
        MBN_READY_STATE_OFF = 0,
        MBN_READY_STATE_INITIALIZED = 1,
        MBN_READY_STATE_SIM_NOT_INSERTED = 2,
        MBN_READY_STATE_BAD_SIM = 3,
        MBN_READY_STATE_FAILURE = 4,
        MBN_READY_STATE_NOT_ACTIVATED = 5,
        MBN_READY_STATE_DEVICE_LOCKED = 6,
        MBN_READY_STATE_DEVICE_BLOCKED = 7,
    }

    public struct MBN_PROVIDER
    {
        public string providerID;
    }

    [Guid("A1F1A0C2-0001-4B55-9A1E-6D0F1C2B3A01")]
    public interface IMbnInterface
    {
        string InterfaceID { get; }
        MBN_READY_STATE GetReadyState();
        MBN_PROVIDER GetHomeProvider();
    }

    [Guid("A1F1A0C2-0002-4B55-9A1E-6D0F1C2B3A01")]
    public interface IMbnInterfaceManager
    {
        IMbnInterface[] GetInterfaces();
    }

    [Guid("A1F1A0C2-0003-4B55-9A1E-6D0F1C2B3A01")]
    public interface IMbnInterfaceManagerEvents
    {
        void OnInterfaceArrival(IMbnInterface newInterface);
        void OnInterfaceRemoval(IMbnInterface oldInterface);
    }

    [Guid("A1F1A0C2-0004-4B55-9A1E-6D0F1C2B3A01")]
    public interface IMbnInterfaceEvents
    {
        void OnReadyStateChange(IMbnInterface newInterface);
        void OnHomeProviderAvailable(IMbnInterface newInterface);
    }

    [Guid("A1F1A0C2-0005-4B55-9A1E-6D0F1C2B3A01")]
    public interface IMbnDeviceServicesManager
    {
        IMbnDeviceServicesContext GetDeviceServicesContext(string networkInterfaceID);
    }

    [Guid("A1F1A0C2-0006-4B55-9A1E-6D0F1C2B3A01")]
    public interface IMbnDeviceServicesContext
    {
        IMbnDeviceService GetDeviceService(string deviceServiceID);
        uint MaxCommandSize { get; }
    }

    [Guid("A1F1A0C2-0007-4B55-9A1E-6D0F1C2B3A01")]
    public interface IMbnDeviceService
    {
        int IsCommandSessionOpen { get; }
        void OpenCommandSession(out uint requestID);
        void CloseCommandSession(out uint requestID);
        void QueryCommand(uint commandID, Array deviceServiceData, out uint requestID);
    }

    [Guid("A1F1A0C2-0008-4B55-9A1E-6D0F1C2B3A01")]
    public interface IMbnDeviceServicesEvents
    {
        void OnOpenCommandSessionComplete(IMbnDeviceService deviceService, int status, uint requestID);
        void OnCloseCommandSessionComplete(IMbnDeviceService deviceService, int status, uint requestID);
        void OnQueryCommandComplete(IMbnDeviceService deviceService, uint responseID, Array deviceServiceData, int status, uint requestID);
    }

    [Guid("A1F1A0C2-0009-4B55-9A1E-6D0F1C2B3A01")]
    public interface IConnectionPoint
    {
        void Advise(object pUnkSink, out uint pdwCookie);
        void Unadvise(uint dwCookie);
    }

    [Guid("A1F1A0C2-000A-4B55-9A1E-6D0F1C2B3A01")]
    public interface IConnectionPointContainer
    {
        void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP);
    }

    /// <summary>
    /// One connection point per event interface, shared by every manager instance, as the COM
    /// server keeps one list of advised sinks.
    /// </summary>
    internal class ConnectionPoint : IConnectionPoint
    {
        private static readonly Dictionary<Guid, ConnectionPoint> points = new Dictionary<Guid, ConnectionPoint>();
        private static uint nextCookie;
        private readonly Dictionary<uint, object> sinks = new Dictionary<uint, object>();

        internal static ConnectionPoint For(Guid iid)
        {
            lock (points)
            {
                if (!points.TryGetValue(iid, out ConnectionPoint point))
                {
                    point = new ConnectionPoint();
                    points[iid] = point;
                }
                return point;
            }
        }

        public void Advise(object pUnkSink, out uint pdwCookie)
        {
            lock (points)
            {
                pdwCookie = ++nextCookie;
                // Any object is taken as a sink, whereas a COM connection point refuses one that
                // lacks the event interface with CONNECT_E_CANNOTCONNECT.
                sinks[pdwCookie] = pUnkSink;
            }
        }

        public void Unadvise(uint dwCookie)
        {
            lock (points)
            {
                // An unknown cookie is ignored here, whereas a COM connection point fails it with
                // CONNECT_E_NOCONNECTION.
                sinks.Remove(dwCookie);
            }
        }

        internal static void Raise<T>(Action<T> call)
        {
            List<object> targets;
            lock (points)
            {
                targets = new List<object>(For(typeof(T).GUID).sinks.Values);
            }
            foreach (T sink in targets)
            {
                call(sink);
            }
        }
    }

    public class MbnInterfaceManager : IMbnInterfaceManager, IConnectionPointContainer
    {
        public IMbnInterface[] GetInterfaces()
        {
            MbnInterface mbnInterface = SimulatedModule.Interface;
            if (mbnInterface == null)
            {
                throw new COMException("The given mobile broadband interface is not present", unchecked((int)0x80070490));
            }
            return new IMbnInterface[] { mbnInterface };
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            // Any IID gets a connection point here, whereas a COM container answers an IID it does
            // not support with CONNECT_E_NOCONNECTION.
            ppCP = ConnectionPoint.For(riid);
        }
    }

    internal class MbnInterface : IMbnInterface
    {
        public string InterfaceID { get; internal set; }

        public MBN_READY_STATE GetReadyState()
        {
            return SimulatedModule.ReadyState;
        }

        public MBN_PROVIDER GetHomeProvider()
        {
            return new MBN_PROVIDER { providerID = SimulatedModule.Value("module", "HomeProvider") };
        }
    }

    public class MbnDeviceServicesManager : IMbnDeviceServicesManager, IConnectionPointContainer
    {
        public IMbnDeviceServicesContext GetDeviceServicesContext(string networkInterfaceID)
        {
            MbnInterface mbnInterface = SimulatedModule.Interface;
            if (mbnInterface == null || string.Compare(mbnInterface.InterfaceID, networkInterfaceID, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new COMException("This device is not connected to this computer", unchecked((int)0x80070037));
            }
            return new DeviceServicesContext();
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            ppCP = ConnectionPoint.For(riid);
        }
    }

    internal class DeviceServicesContext : IMbnDeviceServicesContext
    {
        public uint MaxCommandSize
        {
            get
            {
                uint.TryParse(SimulatedModule.Value("module", "MaxCommandSize"), out uint size);
                return size == 0 ? 4096 : size;
            }
        }

        public IMbnDeviceService GetDeviceService(string deviceServiceID)
        {
            // The service ID is ignored, so every ID gives the same AT command service, whereas
            // the real context returns the service that the ID names.
            return new DeviceService();
        }
    }

    /// <summary>
    /// Command sessions and AT queries. Each completes on another thread through the advised
    /// IMbnDeviceServicesEvents sinks, as the COM server does. A query is answered with the module
    /// file's reply lines for that AT command, or ERROR for a command the file does not hold.
    /// </summary>
    internal class DeviceService : IMbnDeviceService
    {
        private static int sessionOpen;
        private static uint nextRequestId;

        public int IsCommandSessionOpen
        {
            get { return sessionOpen; }
        }

        public void OpenCommandSession(out uint requestID)
        {
            requestID = NextRequestId();
            uint id = requestID;
            sessionOpen = 1;
            Complete(sink => sink.OnOpenCommandSessionComplete(this, 0, id));
        }

        public void CloseCommandSession(out uint requestID)
        {
            requestID = NextRequestId();
            uint id = requestID;
            sessionOpen = 0;
            Complete(sink => sink.OnCloseCommandSessionComplete(this, 0, id));
        }

        public void QueryCommand(uint commandID, Array deviceServiceData, out uint requestID)
        {
            requestID = NextRequestId();
            uint id = requestID;
            byte[] data = (byte[])deviceServiceData;
            int length = Array.IndexOf(data, (byte)0);
            string command = Encoding.ASCII.GetString(data, 0, length < 0 ? data.Length : length).Trim();
            List<string> reply = SimulatedModule.AtReply(command);
            byte[] response = Encoding.ASCII.GetBytes(string.Join("\r\n", reply) + "\r\n");
            Complete(sink => sink.OnQueryCommandComplete(this, commandID, response, 0, id));
        }

        private static uint NextRequestId()
        {
            lock (typeof(DeviceService))
            {
                return ++nextRequestId;
            }
        }

        private static void Complete(Action<IMbnDeviceServicesEvents> call)
        {
            Task.Run(async () =>
            {
                await Task.Delay(10);
                ConnectionPoint.Raise(call);
            });
        }
    }
}
