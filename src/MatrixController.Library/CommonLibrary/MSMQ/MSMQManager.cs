/*
 * Creates, opens and writes to MSMQ queues that carry string payloads with a binary formatter.
 * EnsureQueueExists deletes any queue at the given path and builds a fresh one that every user may
 * write to. OpenQueue and SendMessageQueue then use recoverable defaults. The two path builders
 * yield either the direct-TCP format name or the local path of the private queue vb_player.
 */
using System;
using System.Messaging;

using MatrixController.Library.Enums;

namespace MatrixController.Library.CommonLibrary.MSMQ
{
    public class MSMQManager
    {
        public static void EnsureQueueIsRemoved(string queue)
        {
            // Checking first turns a missing queue into a no-op, because MessageQueue.Delete
            // throws on a path that does not exist.
            if (MessageQueue.Exists(queue))
            {
                MessageQueue.Delete(queue);
            }
        }

        public static bool EnsureQueueExists(string queue)
        {
            string logMsg = "";
            try
            {
                // Removing first means each call discards the old queue and any pending messages,
                // so the settings below always land on a newly created queue.
                EnsureQueueIsRemoved(queue);
                if (!MessageQueue.Exists(queue))
                {
                    using (MessageQueue mqnew = MessageQueue.Create(queue))
                    {

                        AccessControlList permissions = new AccessControlList();
                        // Write access is granted to Everyone and ANONYMOUS LOGON, so senders need
                        // no specific account; receive rights are not added here.
                        permissions.Add(new MessageQueueAccessControlEntry(new Trustee("Everyone"), MessageQueueAccessRights.WriteMessage, AccessControlEntryType.Allow));
                        permissions.Add(new MessageQueueAccessControlEntry(new Trustee("ANONYMOUS LOGON"), MessageQueueAccessRights.WriteMessage, AccessControlEntryType.Allow));
                        mqnew.SetPermissions(permissions);
                        mqnew.Label = mqnew.QueueName.ToString();
                        mqnew.UseJournalQueue = false;
                        mqnew.DefaultPropertiesToSend.Recoverable = true;
                        mqnew.DenySharedReceive = false;
                        mqnew.Close();
                    }
                }

            }
            catch (Exception)
            {
                // A failure in Exists, Delete, Create or SetPermissions all collapse into false,
                // and the exception itself is dropped.
                return false;
            }
            return true;
        }

        public static MessageQueue OpenQueue(string qName)
        {
            return new MessageQueue(qName)
            {
                DefaultPropertiesToSend = { Recoverable = true },
                Formatter = new BinaryMessageFormatter()
            };
        }

        public static string CreateQueueByIP(string localIP)
        {
            // With localIP "HOST" the result is FormatName:Direct=TCP:HOST\Private$\vb_player,
            // which addresses the queue over TCP without a directory lookup.
            return string.Format(@"{0}\Private$\vb_player", @"FormatName:Direct=TCP:" + localIP);
        }


        public static string CreateQueueByLocal()
        {
            // "." stands for the local machine, giving .\Private$\vb_player, the same queue name
            // as CreateQueueByIP but as a path.
            return string.Format(@"{0}\Private$\vb_player", ".");
        }

        public static void SendMessageQueue(string queue, string msq)
        {
            MessageQueue messageQueue = OpenQueue(queue);
            // The message uses the same BinaryMessageFormatter as OpenQueue, so a reader on that
            // queue deserializes the MessageBody wrapper.
            System.Messaging.Message messageToSend = new System.Messaging.Message(new MessageBody() { Body = msq }, new BinaryMessageFormatter());
            try
            {
                messageToSend.Recoverable = true;
                messageToSend.AttachSenderId = false;
                messageQueue.Send(messageToSend);
                messageQueue.Close();
            }
            finally
            {
                // Both objects are disposed even when Send throws; the Close above runs only on
                // success.
                if (messageToSend != null) messageToSend.Dispose();
                messageQueue.Dispose();
            }
        }
    }
}
