/*
 * Represents one server row of the configuration database as a CSLA child object: its name,
 * primary IP, description and login, plus live checks made when it is loaded. GetLocalServer finds
 * the non-deleted row whose primary IP is one of this machine's addresses. Child_Fetch loads a
 * given row, then pings the server, looks for its agent and compares its heartbeat with the
 * database clock. Child_Insert, Child_Update and Child_DeleteSelf are run by the owning list's
 * save. Each writes audit entries before and after its change, and the password is encrypted on
 * the way into the row and decrypted on the way out.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Csla;
using System.ComponentModel.DataAnnotations;
using MatrixController.Library.Components;
using System.Management;
using MatrixController.DataAccess;
using Csla.Data;
using MatrixController.Library.SysAudit;
using MatrixController.Library.Enums;
using MatrixController.Library.AppConfig;
using System.Security.Cryptography;
using static MatrixController.Library.App_Util;

namespace MatrixController.Library.Servers
{
    [Serializable()]
    public class Server : BusinessBase<Server>
    {
        #region Properties

        /// <summary>
        /// Database key of the row. It stays at -1 from Child_Create until Child_Insert reads back
        /// the saved entity's ID.
        /// </summary>
        public static readonly PropertyInfo<int> ServerNameIDProperty = RegisterProperty<int>(c => c.ServerNameID);
        public int ServerNameID
        {
            get
            {
                return GetProperty<int>(ServerNameIDProperty);
            }
            set
            {
                SetProperty<int>(ServerNameIDProperty, value);
            }
        }

        public static readonly PropertyInfo<string> ServerNameProperty = RegisterProperty<string>(c => c.ServerName);
        [Required]
        public string ServerName
        {
            get
            {
                return GetProperty<string>(ServerNameProperty);
            }
            set
            {
                SetProperty<string>(ServerNameProperty, value);
            }
        }

        public static readonly PropertyInfo<string> Server_DescriptionProperty = RegisterProperty<string>(c => c.Server_Description);
        public string Server_Description
        {
            get
            {
                return GetProperty<string>(Server_DescriptionProperty);
            }
            set
            {
                SetProperty<string>(Server_DescriptionProperty, value);
            }
        }

        public static readonly PropertyInfo<string> ServerPrimaryIPAddressProperty = RegisterProperty<string>(c => c.ServerPrimaryIPAddress);
        [Required]
        public string ServerPrimaryIPAddress
        {
            get
            {
                return GetProperty<string>(ServerPrimaryIPAddressProperty);
            }
            set
            {
                SetProperty<string>(ServerPrimaryIPAddressProperty, value);
            }
        }

        public static readonly PropertyInfo<string> ServerUserIDProperty = RegisterProperty<string>(c => c.ServerUserID);
        [Required]
        public string ServerUserID
        {
            get
            {
                return GetProperty<string>(ServerUserIDProperty);
            }
            set
            {
                SetProperty<string>(ServerUserIDProperty, value);
            }
        }

        /// <summary>
        /// Held decrypted in the object. Both fetch methods decrypt it from the row, and both
        /// Insert and Update encrypt it before it reaches the row.
        /// </summary>
        public static readonly PropertyInfo<string> ServerUserPWProperty = RegisterProperty<string>(c => c.ServerUserPW);
        public string ServerUserPW
        {
            get
            {
                return GetProperty<string>(ServerUserPWProperty);
            }
            set
            {
                SetProperty<string>(ServerUserPWProperty, value);
            }
        }

        /// <summary>
        /// Set only by DataPortal_Fetch, to the full list of local addresses that were searched. It
        /// stays null after Child_Fetch.
        /// </summary>
        public List<string> OtherIPAddresses { get; set; }
        /// <summary>
        /// Result of pinging ServerPrimaryIPAddress in Child_Fetch. It is also false when the ping
        /// throws, in which case NetworkStatusResponse keeps the exception message; on a normal
        /// ping that message stays unset.
        /// </summary>
        public bool NetworkStatus { get; internal set; }

        public string NetworkStatusResponse { get; internal set; }

        public bool IsLocalAgentInstalled { get; set; }
        /// <summary>
        /// True only when DataPortal_Fetch found a matching row. When it is false, the other
        /// properties keep their defaults.
        /// </summary>
        public bool IsServerAvailable { get; set; }
        public bool IsAgentRunning { get; set; }

        #endregion

        #region Business Methods

        /// <summary>
        /// Runs DataPortal_Fetch below, so the result describes this machine's own server row, if
        /// any.
        /// </summary>
        public static Server GetLocalServer()
        {
            return DataPortal.Fetch<Server>();
        }

        private Server()
        {
            MarkAsChild();
        }

        [RunLocal]
        protected override void Child_Create()
        {
            // Evaluates the rules now, so the [Required] name, primary IP and user ID leave a new
            // server invalid until they are filled. A list's Save refuses to store any child that
            // is invalid.
            ServerNameID = -1;
            BusinessRules.CheckRules();
        }

        private void DataPortal_Fetch()
        {
            var ipAddresses = Network.GetLocalListIP();
            using (var dCtx = ObjectContextManager<DataAccess.VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING))
            {
                // Loads every non-deleted row whose primary IP is among the local addresses, then
                // takes the first of them. If several rows match, which one wins depends on the
                // order the database returns them in.
                var server = dCtx.ObjectContext.ServerNames
                    .Where(r => ipAddresses.Contains(r.ServerPrimaryIPAddress) && r.Server_IsDeleted == false)
                    .ToList()
                    .FirstOrDefault();

                if (server != null)
                {
                    IsServerAvailable = true;
                    ServerNameID = server.ServerNameID;
                    ServerName = server.ServerName1;
                    ServerPrimaryIPAddress = server.ServerPrimaryIPAddress;
                    ServerUserID = server.ServerUserID;
                    // Global.SALT is passed for both of the cipher's last two arguments, and the
                    // inserts and updates below pass the same pair when encrypting.
                    ServerUserPW = CypherUtility.Decrypt<TripleDESCryptoServiceProvider>(server.ServerUserPW, Global.SALT, Global.SALT);
                    OtherIPAddresses = ipAddresses;
                }
                else { IsServerAvailable = false; }
            }
        }

        /// <summary>
        /// Unlike DataPortal_Fetch, this also loads the description. It then spends a ping, an
        /// agent check, an optional config lookup and a database clock query on each server loaded.
        /// </summary>
        private void Child_Fetch(MatrixController.DataAccess.ServerName data)
        {
            ServerNameID = data.ServerNameID;
            ServerName = data.ServerName1;
            ServerPrimaryIPAddress = data.ServerPrimaryIPAddress;
            Server_Description = data.Server_Description;
            ServerUserID = data.ServerUserID;
            ServerUserPW = CypherUtility.Decrypt<TripleDESCryptoServiceProvider>(data.ServerUserPW, Global.SALT, Global.SALT);

            // Check Server Network Status
            try
            {
                NetworkStatus = Network.PingServer(ServerPrimaryIPAddress);
            }
            catch (Exception ex)
            {
                NetworkStatusResponse = ex.Message;
                NetworkStatus = false;
            }

            // When the agent check returns false, the server still counts as having the agent if
            // the NlogAddress setting contains its primary IP or, ignoring case, its name. For
            // example, a server named vbsrv01 matches a setting that contains VBSRV01.
            IsLocalAgentInstalled = ComponentsCommand.IsLocalAgentInstalledCommand(this);
            if (!IsLocalAgentInstalled)
            {
                // Using another way to check local agent is installed
                var nlogAddress = AppConfigCommand.GetConfigCommand("NlogAddress").Value;
                if (!string.IsNullOrEmpty(nlogAddress))
                    IsLocalAgentInstalled = nlogAddress.Contains(ServerPrimaryIPAddress) || nlogAddress.ToUpper().Contains(ServerName.ToUpper());
            }

            // Using the database server's clock rather than the local one keeps the comparison on
            // the same clock that wrote the heartbeat.
            DateTime currTime = Global.SQLGetCurrentDateTime();
            // The agent counts as running when its heartbeat is less than 5 seconds old: a
            // heartbeat at 10:00:00 gives true at 10:00:04 and false at 10:00:06. A null heartbeat
            // becomes DateTime.MinValue, which gives false.
            IsAgentRunning = data.ServerAgentHeartBeat.GetValueOrDefault().AddSeconds(5) > currTime;
            // Clears the dirty state that the assignments above set, so the loaded server counts
            // as unchanged.
            MarkOld();
        }

        private void Child_Update()
        {
            // A server with no changes touches neither the database nor the audit trail.
            if (IsDirty)
            {
                using (var dCtx = ObjectContextManager<DataAccess.VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING))
                {
                    // If no row has this ID, server is null; the first audit call then throws
                    // inside the try, and the catch names the server by this object's ServerName
                    // instead.
                    var server = dCtx.ObjectContext.ServerNames.Where(r => r.ServerNameID == ServerNameID).FirstOrDefault();
                    try
                    {
                        SysAuditCommand.ExecuteCommand(this.GetType().FullName, server.ServerName1, "Server Management", "Execute Update Command.", AuditResult.EXECUTE);
                        server.ServerName1 = ServerName;
                        server.ServerPrimaryIPAddress = ServerPrimaryIPAddress;
                        server.ServerUserID = ServerUserID;
                        server.ServerUserPW = CypherUtility.Encrypt<TripleDESCryptoServiceProvider>(ServerUserPW, Global.SALT, Global.SALT);
                        server.Server_Description = Server_Description;
                        dCtx.ObjectContext.SaveChanges();
                        SysAuditCommand.ExecuteCommand(this.GetType().FullName, server.ServerName1, "Server Management", "Execute Update Command.", AuditResult.COMPLETED);
                    }
                    catch (Exception ex)
                    {
                        // The error entry carries the exception message, and rethrowing lets the
                        // save that called this fail as well.
                        SysAuditCommand.ExecuteCommand(this.GetType().FullName, server?.ServerName1 ?? ServerName, "Server Management", "Execute Update Command. " + ex.Message, AuditResult.ERROR);
                        throw;
                    }
                }
            }
        }

        private void Child_Insert()
        {
            using (var dCtx = ObjectContextManager<DataAccess.VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING))
            {
                // The ID is left for the database to assign. The row's deleted flag is not set
                // here.
                DataAccess.ServerName server = new DataAccess.ServerName()
                {
                    ServerName1 = ServerName,
                    ServerPrimaryIPAddress = ServerPrimaryIPAddress,
                    ServerUserID = ServerUserID,
                    ServerUserPW = CypherUtility.Encrypt<TripleDESCryptoServiceProvider>(ServerUserPW, Global.SALT, Global.SALT),
                    Server_Description = Server_Description
                };
                try
                {
                    SysAuditCommand.ExecuteCommand(this.GetType().FullName, server.ServerName1, "Server Management", "Execute Insert Command.", AuditResult.EXECUTE);
                    dCtx.ObjectContext.AddToServerNames(server);
                    dCtx.ObjectContext.SaveChanges();
                    // Replaces the -1 from Child_Create with the ID the entity holds after
                    // SaveChanges, so that later updates and deletes find this row.
                    this.ServerNameID = server.ServerNameID;
                    SysAuditCommand.ExecuteCommand(this.GetType().FullName, server.ServerName1, "Server Management", "Execute Insert Command.", AuditResult.COMPLETED);
                }
                catch (Exception ex)
                {
                    SysAuditCommand.ExecuteCommand(this.GetType().FullName, server.ServerName1, "Server Management", "Execute Insert Command. " + ex.Message, AuditResult.ERROR);
                    throw;
                }
            }
        }

        private void Child_DeleteSelf()
        {
            using (var dCtx = ObjectContextManager<DataAccess.VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING))
            {
                // Deleting only sets the row's Server_IsDeleted flag. The row stays in the table,
                // and the Server_IsDeleted == false filter in DataPortal_Fetch is what hides it.
                var server = dCtx.ObjectContext.ServerNames.Where(r => r.ServerNameID == ServerNameID).FirstOrDefault();
                SysAuditCommand.ExecuteCommand(this.GetType().FullName, server.ServerName1, "Server Management", "Execute Delete Command.", AuditResult.EXECUTE);
                server.Server_IsDeleted = true;
                try
                {
                    dCtx.ObjectContext.SaveChanges();
                    SysAuditCommand.ExecuteCommand(this.GetType().FullName, server.ServerName1, "Server Management", "Execute Delete Command.", AuditResult.COMPLETED);
                }
                catch (Exception ex)
                {
                    SysAuditCommand.ExecuteCommand(this.GetType().FullName, server.ServerName1, "Server Management", "Execute Delete Command. " + ex.Message, AuditResult.ERROR);
                    throw;
                }
            }
        }

        public override string ToString()
        {
            // For a server named A with IP B, this gives "ServerName: A - ServerIP: B".
            return string.Format("ServerName: {0} - ServerIP: {1}", ServerName, ServerPrimaryIPAddress);
        }

        #endregion

        #region "Criteria"

        private class Criteria
        {

            #region "Constructor"
            public Criteria() { }

            #endregion //Constructor

        }

        #endregion
    }

}
