/*
 * Wraps one UDP socket for sending and one for receiving. Both are driven by iPort, IPLocal,
 * IPRemote and sLocalNetMask, which callers set before Init. Init(true) creates a send socket
 * connected to IPRemote, or to the limited broadcast address when IPRemote is null, and SendData
 * calls it lazily. Init(false) binds a receive socket to iPort, joins the multicast group when
 * IPRemote lies in the multicast range, and starts an asynchronous receive that ReadCallback keeps
 * re-arming, passing each datagram to OnDataRecieved. ShutDown, also called by the finalizer,
 * closes and nulls both sockets so Init can build them again.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MatrixController.Library.CommonLibrary
{
	/*
	* Class for Multicast Controller
	*/ 
	public class CoTMulticast
	{
        /// <summary>
        /// Serves as both the send destination port and the local bind port for receiving, so it
        /// must be set before Init.
        /// </summary>
        public int iPort;
        public bool bSender;

		/// <summary>
		/// Per-receive state that BeginReceiveFrom carries and ReadCallback reads back through
		/// IAsyncResult.AsyncState.
		/// </summary>
		public class StateObject
		{
            /// <summary>
            /// Holds the endpoint passed in before a receive; EndReceiveFrom overwrites it with the
            /// sender of each datagram.
            /// </summary>
            public EndPoint Endp;
			public Socket workSocket = null;
            /// <summary>
            /// 131072 bytes is larger than the biggest IPv4 UDP payload of 65507 bytes, so any
            /// single datagram fits in buffer.
            /// </summary>
            public const int BufferSize = 131072;
            public byte[] buffer = new byte[BufferSize];
        }
        
        /// <summary>
        /// Handlers receive a fresh array holding exactly the received bytes, including the 16-byte
        /// prefix read as a message id. They run on the socket completion callback thread, not on
        /// the thread that called Init.
        /// </summary>
        public delegate void DataRecieved(byte[] bDat);
        public event DataRecieved OnDataRecieved;

        /// <summary>
        /// Created by Init(false) and reused by every re-armed receive, so one buffer is shared by
        /// the whole receive loop.
        /// </summary>
        StateObject sObj;

        [DllImport("kernel32.dll", EntryPoint = "OutputDebugString", SetLastError = true)]
        public static extern void OutputDebugStr(string sIn);

        public static void OutputDebugString(string sIn)
        {
            OutputDebugStr("CotMulticast " + DateTime.Now.ToShortTimeString() + ":" + DateTime.Now.Millisecond + "--" + sIn);
        }

        /// <summary>
        /// Send socket; it is null until Init(true) succeeds, and null again after ShutDown or a
        /// failed Init.
        /// </summary>
        public Socket oBroad = null;
        /// <summary>
        /// Destination that SendData passes to SendTo; it is the same endpoint the socket was
        /// connected to.
        /// </summary>
        public EndPoint oRemoteEP = null;
        Socket oRecv = null;
        Guid gLastMessageId = Guid.Empty;

        public bool bMulticastListner;

        IPAddress ipremote;
        /// <summary>
        /// Setting the address also recomputes bMulticastListner, so assign IPRemote rather than
        /// the flag. The value must not be null, because the setter reads its bytes.
        /// </summary>
        public IPAddress IPRemote
        {
            get 
            { 
                return ipremote; 
            }
            set
            {
                ipremote = value;
                byte[] adr = ipremote.GetAddressBytes();
                if ((adr[0].CompareTo((byte)224) >= 0) && (adr[0].CompareTo((byte)239) <= 0))
                {
                    this.bMulticastListner = true;
                }
                else
                {
                    this.bMulticastListner = false;
                }
            }
        }
        public IPAddress IPLocal = null;
        public string sLocalNetMask = "";

        /// <summary>
        /// Closes sockets that a caller never shut down, once the object is collected.
        /// </summary>
        ~CoTMulticast()
        {
            OutputDebugString("~CotMulticast()");
            if ((oBroad != null) || (oRecv != null)) ShutDown();            
        }

		/*
		* Constructor
		*/
		public CoTMulticast()
		{
            OutputDebugString("CotMulticast(" + Assembly.GetExecutingAssembly().FullName + ")");            

		}

        /// <summary>
        /// Can be called repeatedly, because each socket is handled only when non-null and is
        /// nulled after closing.
        /// </summary>
        public void ShutDown()
        {
            OutputDebugString("ShutDown()");
            try
            {
                if (oBroad != null)
                {
                    oBroad.Shutdown(SocketShutdown.Both);
                    oBroad.Close();
                    oBroad = null;
                }
                if (oRecv != null)
                {
                    try { oRecv.Shutdown(SocketShutdown.Both); }
                    catch (SocketException) { } // an unconnected UDP socket: Windows accepts Shutdown, Mono throws 10057
                    oRecv.Close();
                    oRecv = null;
                }
            }
            catch (ObjectDisposedException oEx)
            {
                OutputDebugString("ShutDown Error " + oEx.ToString());
            }
        }


        /// <summary>
        /// bSender chooses which socket to build. Each branch returns true at once if its socket
        /// already exists, so repeated calls never rebind. The sender branch reports failure by
        /// returning false; the receiver branch rethrows.
        /// </summary>
        public bool Init(bool bSender)
        {
            OutputDebugString("Init(" + bSender + ")");
            if (bSender)
            {
                try
                {
                    if (oBroad == null)
                    {
                        oBroad = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                        IPEndPoint oLocal;
                        if (IPLocal != null) oLocal = new IPEndPoint(IPLocal, 0); else oLocal = new IPEndPoint(IPAddress.Any, 0);
                        IPEndPoint oRemote;
                        if (IPRemote != null)
                        {
                            oRemote = new IPEndPoint(IPRemote, iPort);
                        }
                        else
                        {
                            oRemote = new IPEndPoint(IPAddress.Parse("255.255.255.255"), iPort);
                            oBroad.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                        }
                        oBroad.SendBufferSize = 131072;
                        // Connect fixes the default destination, and oRemoteEP keeps the same
                        // endpoint for SendTo.
                        oBroad.Connect(oRemote);
                        this.oRemoteEP = oRemote;
                    }
                    return true;
                }
                catch (ArgumentNullException oEx)
                {
                    OutputDebugString("Multicast Init Error -- " + oEx.ToString());
                    if (oBroad != null) oBroad.Close();
                    oBroad = null;
                    return false;
                }
                catch (Exception oEx)
                {
                    OutputDebugString("Multicast Init Error -- " + oEx.ToString());
                    if (oBroad != null) oBroad.Close();
                    oBroad = null;
                    return false;
                }
            }
            else
            {
                try
                {
                    if (this.oRecv != null) return true;
                    IPEndPoint oLocal = null;
                    oRecv = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    // ReuseAddress is set before Bind so that other sockets on this machine can
                    // bind the same port.
                    oRecv.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    sObj = new StateObject();
                    EndPoint oConEndP;
                    try
                    {
                        // Binding with IPAddress.Any accepts datagrams arriving on every local
                        // interface.
                        if (IPLocal != null) oLocal = new IPEndPoint(IPLocal, this.iPort); else oLocal = new IPEndPoint(IPAddress.Any, this.iPort);
                        oRecv.ReceiveBufferSize = 131072;
                        oRecv.Bind(oLocal);
                    }
                    catch (Exception oEx)
                    {
                        OutputDebugString("Stream Bind Failed(" + oEx.ToString() + ")");                        
                        // As a fallback, each address of this host is tried, and the socket binds
                        // to the first whose text starts with sLocalNetMask. For example,
                        // "192.168." matches 192.168.4.20. An address that fails to bind is logged
                        // and the next one is tried.
                        String strHostName = Dns.GetHostName();
                        IPHostEntry oHoster = Dns.GetHostEntry(strHostName);

                        IPAddress[] alistIp = oHoster.AddressList;

                        foreach (IPAddress oIPAddr in alistIp)
                        {
                            try
                            {
                                if (oIPAddr.ToString().IndexOf(this.sLocalNetMask) == 0)
                                {
                                    oLocal = new IPEndPoint(oIPAddr, this.iPort);
                                    oRecv.Bind(oLocal);
                                    break;
                                }
                            }
                            catch (Exception oExAddr)
                            {
                                OutputDebugString("Stream Bind Failed(" + oExAddr.ToString() + ") " + oIPAddr.ToString());
                            }
                        }
                    }

                    if (IPRemote != null)
                    {
                        oConEndP = new IPEndPoint(IPRemote, this.iPort);
                        // Joining the group makes the socket receive datagrams sent to IPRemote; a
                        // unicast IPRemote only sets the endpoint.
                        if (bMulticastListner)
                        {
                            oRecv.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPRemote));
                        }
                    }
                    else
                    {
                        // Without IPRemote, the receive endpoint starts as the local bind endpoint
                        // and is then replaced by each sender.
                        oConEndP = oLocal;
                    }
                    Console.WriteLine("Ready to receive from {0}", oConEndP.ToString());
                    sObj.workSocket = oRecv;
                    sObj.Endp = oConEndP;
                    // Starts the receive loop; from here on, ReadCallback issues the next
                    // BeginReceiveFrom after every datagram.
                    oRecv.BeginReceiveFrom(sObj.buffer, 0, StateObject.BufferSize, 0, ref oConEndP, new AsyncCallback(ReadCallback), sObj);
                    return true;
                }
                catch (Exception oEx)
                {
                    OutputDebugString("Multicast Init Error -- " + oEx.ToString());
                    // Closes and nulls the half-built socket, so a later Init(false) starts over
                    // instead of returning true early.
                    if (oRecv != null) oRecv.Close();
                    oRecv = null;
                    throw (oEx);
                }
            }
        }

        
        /// <summary>
        /// Creates the send socket on first use. It returns true only when SendTo did not throw;
        /// any error is logged and rethrown to the caller.
        /// </summary>
        public bool SendData(byte[] bMsgIn)
        {
            OutputDebugString("SendData(" + Encoding.ASCII.GetString(bMsgIn) + ")");
            try
            {
                if (oBroad == null) Init(true);

                oBroad.SendTo(bMsgIn, this.oRemoteEP); //docs say .Send  but doesnt work for broadcast
            }
            catch (Exception oEx)
            {
                OutputDebugString("Send Error-- " + oEx.ToString());
                throw (oEx);
            }
            return true;
        }


		/// <summary>
		/// Completion callback for each BeginReceiveFrom. It ends the pending receive, copies the
		/// datagram and raises the event, then starts the next receive so the loop runs until the
		/// socket is closed.
		/// </summary>
		protected void ReadCallback(IAsyncResult ar)
		{
            OutputDebugString("ReadCallback");
            if (ar == null)
            {
                OutputDebugString("ReadCallback (ar == null)");
                return;
            }
            if (ar.AsyncState == null)
            {
                OutputDebugString("ReadCallback (ar.AsyncState == null)");
                return;
            }
            StateObject oObj = (StateObject)ar.AsyncState;
            Socket oTmpSok = oObj.workSocket;
            try
            {
                OutputDebugString("ReadCallback From(" + ((IPEndPoint)oObj.Endp).Address.ToString() + ") Available (" + oTmpSok.Available + ")");
                OutputDebugString("Pre-EndReceiveFrom");
                int iRet = 0;
                try
                {
                    // Passing Endp by ref stores the sender's address in the state object.
                    iRet = oTmpSok.EndReceiveFrom(ar, ref oObj.Endp);
                }                
                catch (Exception exEndReceiveFrom)
                {
                    OutputDebugString("EndReceiveFrom Exception(" + exEndReceiveFrom.ToString() + ")");
                    // A failed receive does not stop the loop: a new receive is issued and the
                    // callback returns without raising the event.
                    oRecv.BeginReceiveFrom(sObj.buffer, 0, StateObject.BufferSize, 0, ref oObj.Endp, new AsyncCallback(ReadCallback), sObj);
                    OutputDebugString("Post EndReceiveFrom Exception");
                    return;
                }
                OutputDebugString("Post-EndReceiveFrom");


                if (iRet > 0)
                {
                    // The first 16 bytes of the buffer become a Guid used only for logging; the
                    // event still gets the full datagram.
                    byte[] bGuid = new byte[16];
                    for (int i = 0; i < 16; i++) bGuid[i] = oObj.buffer[i];
                    Guid gMssgID = new Guid(bGuid);
                    OutputDebugString("gMssgID " + gMssgID.ToString());

                    // Copies only iRet bytes, so handlers never see bytes left in the shared
                    // buffer by a longer, earlier datagram.
                    byte[] bMssg = new byte[iRet];
                    for (int i = 0; i < iRet; i++) bMssg[i] = oObj.buffer[i];

                    String sMsg = Encoding.ASCII.GetString(bMssg);
                    OutputDebugString("sMsg" + sMsg);
                    
                    if (OnDataRecieved != null)
                    {
                        OnDataRecieved(bMssg);
                    }
                }
                // Re-arms even after a zero-length datagram, which raises no event.
                oRecv.BeginReceiveFrom(sObj.buffer, 0, StateObject.BufferSize, 0, ref oObj.Endp, new AsyncCallback(ReadCallback), sObj);
            }
            catch (SocketException oEx)
            {
                // Socket error code 64 is left unlogged and every other code is written out. An
                // exception caught at this level ends the loop, because no new receive is issued.
                if (oEx.ErrorCode != 64)
                {
                    OutputDebugString(String.Format("ReadCallback Socket Exception: {0}, {1}.", oEx.ErrorCode, oEx.ToString()));
                }
            }
            catch (ObjectDisposedException oEx)
            {
                // Only subclasses are logged, so a plain ObjectDisposedException, such as one
                // thrown after the socket is closed, is dropped silently.
                if (oEx.GetType().FullName != "System.ObjectDisposedException")
                {
                    OutputDebugString(String.Format("ReadCallback Exception: {0}.", oEx.ToString()));
                }
            }
            catch (Exception oEx)
            {
                OutputDebugString(String.Format("ReadCallback Exception: {0}.", oEx.ToString()));
            }
		}
	}
}
