using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MatrixController.Library.CommonLibrary
{



    /// <summary>
    /// Accepts TCP connections on one address and port. It raises Event_ReceivedData with the
    /// accumulated text each time a complete log4j XML event has arrived on a connection.
    /// </summary>
    [SerializableAttribute]
    public class AsyncTCPSocketListener
    {
        // Thread signal.  
        public ManualResetEvent allDone = new ManualResetEvent(false);

        private int PortNumber { get; set; }
        private bool IsRunning { get; set; }
        private IPAddress IPAddress { get; set; }

        /// <summary>
        /// Raised on a socket callback thread. The sender argument is the received string and the
        /// EventArgs argument is null.
        /// </summary>
        public event EventHandler Event_ReceivedData;

        public AsyncTCPSocketListener(IPAddress ipAddress, int portNumber)
        {
           
            PortNumber = portNumber;
            IPAddress = ipAddress;
        }

        /// <summary>
        /// IsRunning is cleared before allDone is set, so the woken accept loop exits instead of
        /// starting another accept. The finally block then closes the listener.
        /// </summary>
        public void Terminate()
        {
            IsRunning = false;
            allDone.Set();
        }


        /// <summary>
        /// Blocks the calling thread until Terminate is called. Bind or listen failures are logged,
        /// not thrown, and the method then returns.
        /// </summary>
        public void StartListening()
        {
            IsRunning = true;
            // Data buffer for incoming data.  
            byte[] bytes = new Byte[1024];
            Socket listener = null;

            try
            {
                IPEndPoint localEndPoint = new IPEndPoint(IPAddress, PortNumber);
                TextLogger.Trace(string.Format("StartListening AsyncTCPSocketListener Port {0}: {1}", IPAddress.ToString(), PortNumber));
                // Create a TCP/IP socket.  
                listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream,
                    ProtocolType.Tcp);
                // Bind the socket to the local endpoint and listen for incoming connections.  
                
                listener.Bind(localEndPoint);
                // Up to 100 connections can wait in the queue for acceptance.
                listener.Listen(100);

                // Start listening for connections.  
                while (IsRunning)
                {
                    // Set the event to nonsignaled state.  
                    allDone.Reset();

                    // Start an asynchronous socket to listen for connections.  
                    listener.BeginAccept(
                        new AsyncCallback(AcceptCallback),
                        listener);

                    // Wait until a connection is made before continuing.  
                    allDone.WaitOne();
                }
            }
            catch (Exception e)
            {
                TextLogger.Trace(string.Format("AsyncTCPSocketListener Port {0}: ErrorMessage {1} ; Trace {2}", PortNumber, e.Message, e.StackTrace));
            }
            finally
            {
                if (listener != null)
                    listener.Close();
            }

        }

        /// <summary>
        /// allDone is set first so the accept loop can post the next BeginAccept while this client
        /// is set up. Each client gets its own receive chain.
        /// </summary>
        private void AcceptCallback(IAsyncResult ar)
        {
            // Signal the main thread to continue.  
            allDone.Set();

            // Get the socket that handles the client request.  
            Socket listener = (Socket)ar.AsyncState;
            Socket handler;
            try
            {
                handler = listener.EndAccept(ar);
            }
            catch (ObjectDisposedException)
            {
                // Terminate closes the listener, which completes the pending accept with this
                // exception.
                return; // StartListening has closed the listener
            }

            // Create the state object.  
            StateObject state = new StateObject();
            state.workSocket = handler;
            handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReadCallback), state);
        }



        /// <summary>
        /// One instance per connection. sb carries text across reads until an event terminator is
        /// seen.
        /// </summary>
        public class StateObject
        {
            // Client socket.  
            public Socket workSocket = null;
            // Size of receive buffer.  
            public static int BufferSize = 1024;
            // Receive buffer.  
            public byte[] buffer = new byte[BufferSize];
            // Received data string.  
            public StringBuilder sb = new StringBuilder();
        }

        private void ReadCallback(IAsyncResult ar)
        {
         
            try 
            {
                String content = string.Empty;

                // Retrieve the state object and the handler socket  
                // from the asynchronous state object 
                StateObject state = (StateObject)ar.AsyncState;
                
                Socket handler = state.workSocket;

                // Read data from the client socket.   
                int bytesRead = 0;
                try
                { 
                // If EndReceive fails, bytesRead stays 0 and the connection is closed below.
                bytesRead = handler.EndReceive(ar);
                }
                catch (Exception ex)
                {
                    TextLogger.Trace(string.Format("AsyncTCPSocketListener Port - bytesRead {0}: ErrorMessage {1} ; Trace {2}", PortNumber, ex.Message, ex.StackTrace));
                }

                // Zero bytes means the peer closed the connection or the read above failed.
                if (bytesRead > 0)
                {
                    // There  might be more data, so store the data received so far.  

                    state.sb.Append(Encoding.ASCII.GetString(
                        state.buffer, 0, bytesRead));

                    // Only a read shorter than the buffer is checked for a message end. For
                    // example, 1500 bytes arriving as 1024 then 476 is checked only after the
                    // 476-byte read.
                    if (bytesRead < StateObject.BufferSize)
                    {
                        
                        // The accumulated text, ignoring trailing whitespace, must end with the
                        // log4j event closing tag. Several events that arrive together are
                        // delivered as one string.
                        if (state.sb.ToString().TrimEnd().EndsWith("</log4j:event>"))
                        {
                            if (Event_ReceivedData != null)
                                Event_ReceivedData(state.sb.ToString(), null);
                            // The text is cleared only after delivery, so a partial event is kept
                            // for the next read.
                            state.sb.Clear();
                        
                        }

                    }
                    // Check for end-of-file tag. If it is not there, read   
                    // more data.  
                    if (content.IndexOf("<EOF>") > -1)
                    {
                    }
                    else
                    {
                        // Not all data received. Get more.  
                        handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                        new AsyncCallback(ReadCallback), state);
                    }
                
                }
                else
                    handler.Close();
                
            }
            catch (Exception e)
            {
                // An exception here is logged, and the receive chain for this client stops.
                TextLogger.Trace(string.Format("AsyncTCPSocketListener Port {0}: ErrorMessage {1} ; Trace {2}", PortNumber, e.Message, e.StackTrace));
            }

        }
    }
}
