/*
 * Listens on a UDP port for log4j-style XML log events and stores each one as a SysLogger row in
 * the configuration database. Start creates the AsyncUDPSocketListener and subscribes to its
 * received-data event. The handler takes the datagram text from the event's sender, parses every
 * event element, and passes machine, application, level and message to SaveToDB. SaveToDB resolves
 * the machine name to a non-deleted ServerName row and inserts the entry only when one is found.
 * Failures go to TextLogger and are not rethrown, so the listener keeps running.
 */
using System;
using System.Linq;
using System.Net;
using MatrixController.Library.CommonLibrary;
using System.Data.Objects;
using System.Xml;

using MatrixController.DataAccess;
namespace MatrixController.Library.SysLogger
{
    public class NLogListener // Receives Data
    {
        /// <summary>
        /// Created in Start. Terminate uses it, so Start must run first or Terminate throws
        /// NullReferenceException.
        /// </summary>
        AsyncUDPSocketListener ObjectListener;
        private string ConnectionString { get; set; }
        private int NetworkPort { get; set; }        
        private IPAddress IPAddress { get; set; }
        /// <summary>
        /// Only stores settings; no socket opens until Start.
        /// </summary>
        public NLogListener(string dBConnectionString,int port)
        {
            this.ConnectionString = dBConnectionString;
            this.NetworkPort = port;           
        }
        public void Terminate()
        {
            ObjectListener.Terminate();
        }
        public void Start()
        {
            ObjectListener = new AsyncUDPSocketListener(this.NetworkPort);
            ObjectListener.Event_ReceivedData += new EventHandler(objListener_Event_ReceivedData);
            ObjectListener.StartListening();
        }
        void objListener_Event_ReceivedData(object sender, EventArgs e)
        {
            // Handle the Data;
            try
            {
                TextLogger.Trace(string.Format("NLOG: Port {0}: {1}", this.NetworkPort, "Receiving Data..."));
                string strMachineName = "";
                string strApplicationName = "";
                string strLevel = "";
                string strMessage = "";
                               
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, DTDs or external entities named in the payload are not
                // fetched.
                xmlDoc.XmlResolver = null;
                // The payload arrives as sender.ToString(). Renaming the log4j: prefix avoids an
                // undeclared namespace prefix that LoadXml would reject. The NLOG root wraps
                // several sibling events from one datagram into one well-formed document.
                string strRecievedData = "<NLOG>" + sender.ToString().Replace("log4j:", "log4j_") + "</NLOG>";
                xmlDoc.LoadXml(strRecievedData);

                XmlNodeList xmlListNode = xmlDoc.SelectNodes("NLOG/log4j_event");
                XmlNodeList xmlNodeProperties;

                // Message
                foreach (XmlNode xmlNode in xmlListNode)
                {
                    strMessage = xmlNode.InnerText;
                    strMachineName = "";
                    // A missing level, name or value attribute yields null and a
                    // NullReferenceException. The outer catch then logs it and skips this event
                    // and all later ones in the datagram, while earlier events are already saved.
                    strLevel = xmlNode.Attributes["level"].Value;
                    strApplicationName = "";
                    
                    xmlNodeProperties = xmlNode.SelectNodes("log4j_properties/log4j_data");
                    // Properties other than log4japp and log4jmachinename are ignored. If one
                    // repeats, the last value wins; if one is absent, its field stays empty.
                    foreach (XmlNode tmpNode in xmlNodeProperties)
                    {
                        if (tmpNode.Attributes["name"].Value == "log4japp")
                            strApplicationName = tmpNode.Attributes["value"].Value;
                        if (tmpNode.Attributes["name"].Value == "log4jmachinename")
                            strMachineName = tmpNode.Attributes["value"].Value;
                       
                    }                                       
                    SaveToDB(strMachineName, strApplicationName, strLevel, strMessage);      
                }
            }
            catch (Exception exception)
            {
                TextLogger.Trace("---------------------------------------------------------------------");
                TextLogger.Trace(string.Format("NLOG: Port: {0}: ErrorMessage: {1} ; Trace: {2}",this.NetworkPort, exception.Message, exception.StackTrace));
                if (sender != null)
                    TextLogger.Trace(string.Format("NLOG: Port: {0}: Message: {1}", this.NetworkPort,"<NLOG>" + sender.ToString().Replace("log4j:", "log4j_") + "</NLOG>"));
                TextLogger.Trace("---------------------------------------------------------------------");
            }
        }

        void SaveToDB(string machineName, string applicationName,string level,string message)
        {
            TextLogger.Trace(string.Format("NLOG: Saving to DB -> Date: {0} ; MachineName: {1} ; ApplicationName: {2} ; Level {3} ; Message: {4}", DateTime.Now, machineName, applicationName, level, message));            
            
            // The manager is disposed in the finally block even when the lookup throws.
            Csla.Data.ObjectContextManager<BRALANIX_CONFIGEntities> ent = Csla.Data.ObjectContextManager<MatrixController.DataAccess.BRALANIX_CONFIGEntities>.GetManager(this.ConnectionString, false);            
           try
            {
                // Names match ignoring case and surrounding spaces. SingleOrDefault throws if two
                // live servers match, and that exception passes through this method's finally to
                // the handler's catch.
                ServerName sn = ent.ObjectContext.ServerNames.Where(r => r.ServerName1.ToLower().Trim() == machineName.ToLower().Trim()
                && r.Server_IsDeleted == false).SingleOrDefault();

                if (sn != null)
                {
                    try
                    {
                        // The creation date comes from the database's getdate(), so stored times
                        // follow the database server clock rather than this machine's. The server
                        // is linked only through the ServerNameID key, with the navigation left
                        // null.
                        MatrixController.DataAccess.SysLogger syslogger= new MatrixController.DataAccess.SysLogger
                        {
                            ServerNameID = sn.ServerNameID,
                            SysLogger_Application = applicationName,
                            SysLogger_Type = level,
                            SysLogger_Message = message,
                            ServerName = null,
                            Source_Id = null,
                            SysLogger_CrDate = ent.ObjectContext.ExecuteStoreQuery<DateTime>("select getdate()").First()
                        };

                        ent.ObjectContext.AddToSysLoggers(syslogger);
                        ent.ObjectContext.SaveChanges();
                        TextLogger.Trace("NLOG: Saved Successfull!");
                    }
                    catch (Exception iexception)
                    {
                        // Save failures are logged with the inner exception's message and trace,
                        // then swallowed, so later events in the datagram are still tried.
                        TextLogger.Trace(string.Format("NLOG: Unable to Save: ErrorMessage {0} ; Trace {1} ; InnerException: {2}", iexception.Message, iexception.StackTrace, iexception.InnerException != null ? iexception.InnerException.Message : ""));
                        if (iexception.InnerException != null)
                            TextLogger.Trace(string.Format("NLOG: Unable to Save Inner Exception : ErrorMessage {0} ; Trace {1}", iexception.InnerException.Message, iexception.InnerException.StackTrace));
                    }
                }
                else
                {
                    // Events from machines not registered as live servers are dropped, leaving
                    // only this trace.
                    TextLogger.Trace("NLOG: Unble to Saved! - Can't Find the Server");
                }
            }
            finally
            {
                if (ent != null)
                    ent.Dispose();
            }
        }
        
    }
    

}
