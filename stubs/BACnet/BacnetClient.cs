// Stand-in for the BACnet library (not served): the client and its UDP transport, with no network (nothing is sent or received).
using System.Collections.Generic;

namespace System.IO.BACnet
{
    public class BacnetIpUdpProtocolTransport
    {
        public BacnetIpUdpProtocolTransport(int port, bool useExclusivePort, bool dontFragment, int maxPayload, string localEndpointIp)
        {
            Port = port;
        }

        public int Port { get; private set; }
    }

    /// <summary>
    /// Holds the request handlers a server attaches. With no network no request arrives, so the
    /// handlers are never raised and the replies go nowhere.
    /// </summary>
    public class BacnetClient : IDisposable
    {
        public delegate void WhoIsHandler(BacnetClient sender, BacnetAddress adr, int low_limit, int high_limit);
        public delegate void IamHandler(BacnetClient sender, BacnetAddress adr, uint device_id, uint max_apdu, BacnetSegmentations segmentation, ushort vendor_id);
        public delegate void ReadPropertyRequestHandler(BacnetClient sender, BacnetAddress adr, byte invoke_id, BacnetObjectId object_id, BacnetPropertyReference property, BacnetMaxSegments max_segments);
        public delegate void ReadPropertyMultipleRequestHandler(BacnetClient sender, BacnetAddress adr, byte invoke_id, IList<BacnetReadAccessSpecification> properties, BacnetMaxSegments max_segments);
        public delegate void WritePropertyRequestHandler(BacnetClient sender, BacnetAddress adr, byte invoke_id, BacnetObjectId object_id, BacnetPropertyValue value, BacnetMaxSegments max_segments);

        public event WhoIsHandler OnWhoIs;
        public event IamHandler OnIam;
        public event ReadPropertyRequestHandler OnReadPropertyRequest;
        public event ReadPropertyMultipleRequestHandler OnReadPropertyMultipleRequest;
        public event WritePropertyRequestHandler OnWritePropertyRequest;

        public BacnetClient(BacnetIpUdpProtocolTransport transport, int timeout, int retries)
        {
        }

        /// <summary>
        /// Opens nothing: the stand-in has no network.
        /// </summary>
        public void Start()
        {
        }

        /// <summary>
        /// Closes nothing: the stand-in holds no socket.
        /// </summary>
        public void Dispose()
        {
        }

        public void Iam(uint deviceId, BacnetSegmentations segmentation)
        {
        }

        public void ErrorResponse(BacnetAddress adr, BacnetConfirmedServices service, byte invoke_id, BacnetErrorClasses errorClass, BacnetErrorCodes errorCode)
        {
        }

        public void SimpleAckResponse(BacnetAddress adr, BacnetConfirmedServices service, byte invoke_id)
        {
        }

        public SegmentBuffer GetSegmentBuffer(BacnetMaxSegments max_segments)
        {
            return new SegmentBuffer();
        }

        public void ReadPropertyResponse(BacnetAddress adr, byte invoke_id, SegmentBuffer buffer, BacnetObjectId object_id, BacnetPropertyReference property, IList<BacnetValue> value)
        {
        }

        public void ReadPropertyMultipleResponse(BacnetAddress adr, byte invoke_id, SegmentBuffer buffer, IList<BacnetReadAccessResult> values)
        {
        }
    }
}
