/*
 * Listens for UDP datagrams on one port, decodes each one as ASCII text and raises
 * Event_ReceivedData with that text. StartListening blocks the calling thread until Terminate is
 * called from another thread. Terminate clears IsRunning and closes the socket, which breaks the
 * blocking Receive out with an exception and ends both loops. While the listener is running, any
 * error closes the socket, waits one second and binds a new one.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace MatrixController.Library.CommonLibrary
{
    public class AsyncUDPSocketListener
    {
        /// <summary>
        /// Raised once per datagram. The sender argument is the decoded string and the EventArgs is
        /// null, so handlers must cast sender to get the text.
        /// </summary>
        public event EventHandler Event_ReceivedData;

        #region Properties
        int PortNumber { get; set; }

        bool IsRunning { get; set; }

        UdpClient client;
        #endregion

        #region Constructors
        public AsyncUDPSocketListener(int portNumber)
        {
            PortNumber = portNumber;
        }
        #endregion

        #region Functions
        /// <summary>
        /// IsRunning is cleared before Close so that the exception this causes in a pending Receive
        /// skips the retry sleep and the outer loop ends.
        /// </summary>
        public void Terminate()
        {
            IsRunning = false;
            if (client != null)
                client.Close();
        }

        public void StartListening()
        {
            IsRunning = true;

            // The outer loop exists only to rebuild the socket after a failure; the inner loop
            // does the actual receiving.
            while (IsRunning)
            {
                client = null;
                try
                {
                    client = new UdpClient(PortNumber);

                    var listenOn = new IPEndPoint(IPAddress.Any, PortNumber);

                    while (IsRunning)
                    {
                        // Receive blocks until a datagram arrives and overwrites listenOn with the
                        // sender's endpoint.
                        var bytes = client.Receive(ref listenOn);

                        var completeMessage = Encoding.ASCII.GetString(bytes, 0, bytes.Length);

                        // Copying the delegate to a local keeps it from turning null between the
                        // check and the call if the last handler unsubscribes.
                        EventHandler handler = Event_ReceivedData;
                        if (handler != null)
                            handler(completeMessage, null);
                    }
                }
                catch (Exception ex)
                {
                    TextLogger.Trace(string.Format("StartListening ErrorMessage {0} ; Trace {1}", ex.Message, ex.StackTrace));
                    if (client != null)
                    {
                        client.Close();
                        client = null;
                    }
                    // The one-second pause stops a port that cannot be bound from turning the
                    // retry loop into a busy spin.
                    if (IsRunning)
                        Thread.Sleep(1000);
                }
            }
            if (client != null)
            client.Close();
        }
        #endregion
    }
}
