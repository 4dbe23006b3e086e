/*
 * A CSLA child business object for one database server entry: a server name, a database name, a
 * login and a password. Rows are loaded either by id through DataPortal_Fetch or from an entity
 * the parent list passes to Child_Fetch. Child_Fetch decrypts the stored password with TripleDES,
 * and Child_Insert encrypts it the same way. Child_Insert rejects a server/database pair that
 * already exists and calls a connection check before saving. It does not throw on failure. Instead
 * it sets IsObjectValid and ErrorMessage on the parent DBServers list, so the parent must be that
 * type.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Csla;
using Csla.Data;
using MatrixController;
using System.ComponentModel.DataAnnotations;
using static MatrixController.Library.App_Util;
using System.Security.Cryptography;

namespace MatrixController.Library.DBServers
{
    [Serializable()]
    public class DBServer : BusinessBase<DBServer>
    {
        #region BUSINESS PROPERTIES

        /// <summary>
        /// Holds -1 for the placeholder made by Child_Create. After a successful insert it holds
        /// the key the database generated.
        /// </summary>
        public static PropertyInfo<int> DBServer_IdProperty = RegisterProperty<int>(c => c.DBServer_Id);
        public int DBServer_Id
        {
            get { return GetProperty(DBServer_IdProperty); }
            set { SetProperty(DBServer_IdProperty, value); }
        }
        public static PropertyInfo<string> DBServer_ServerNameProperty = RegisterProperty<string>(c => c.DBServer_ServerName);
        /// <summary>
        /// CSLA runs DataAnnotations attributes as business rules, so a missing value leaves the
        /// object invalid.
        /// </summary>
        [Required()]
        public string DBServer_ServerName
        {
            get { return GetProperty(DBServer_ServerNameProperty); }
            set { SetProperty(DBServer_ServerNameProperty, value); }
        }
        public static PropertyInfo<string> DBServer_DBNameProperty = RegisterProperty<string>(c => c.DBServer_DBName);
        [Required()]
        public string DBServer_DBName
        {
            get { return GetProperty(DBServer_DBNameProperty); }
            set { SetProperty(DBServer_DBNameProperty, value); }
        }
        public static PropertyInfo<string> DBServer_UsernameProperty = RegisterProperty<string>(c => c.DBServer_Username);
        public string DBServer_Username
        {
            get { return GetProperty(DBServer_UsernameProperty); }
            set { SetProperty(DBServer_UsernameProperty, value); }
        }
        public static PropertyInfo<string> DBServer_PasswordProperty = RegisterProperty<string>(c => c.DBServer_Password);
        public string DBServer_Password
        {
            get { return GetProperty(DBServer_PasswordProperty); }
            set { SetProperty(DBServer_PasswordProperty, value); }
        }
        /// <summary>
        /// This is a plain field rather than a managed property, so setting it does not mark the
        /// object dirty and does not run any rules.
        /// </summary>
        private string _DBServer_Display;
        public string DBServer_Display
        {
            get { return _DBServer_Display; }
            set { _DBServer_Display = value; }
        }
        public string LINQConnectionString
        {
            get
            {
                // For example, server SQL01, database Sales, user app and password pw give "Data
                // Source=SQL01;Initial Catalog=Sales;User ID=app;Password=pw".
                return string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3}", DBServer_ServerName, DBServer_DBName, DBServer_Username, DBServer_Password);
            }
        }
        #endregion

        #region FACTORY METHODS

        public static DBServer GetDBServer(int id)
        {
            return DataPortal.Fetch<DBServer>(id);
        }

        public static DBServer NewDBServer()
        {
            return DataPortal.Create<DBServer>();
        }

        /// <summary>
        /// MarkAsChild means the object is saved through its parent list rather than on its own.
        /// </summary>
        private DBServer()
        {
            /* Force use of Factory Methods */
            MarkAsChild();
        }

        [RunLocal]
        protected override void Child_Create()
        {
            // The -1 id and the bracketed display text identify the placeholder entry that
            // DBServers adds at the top of its dummy-data fetch.
            DBServer_Id = -1;
            DBServer_Display = "[SELECT DB SERVER]";
            // Running the rules at once makes the Required name fields on the empty placeholder
            // show as broken straight away.
            BusinessRules.CheckRules();
        }
        #endregion

        #region DATA ACCESS

        private void DataPortal_Fetch(int id)
        {
            using (var ctx = ObjectContextManager<MatrixController.DataAccess.VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
            {
                // Single throws when no row, or more than one row, has this id.
                Child_Fetch(ctx.ObjectContext.DBServers.Where(r => r.DBServer_Id == id).Single());
            }
        }

        private void Child_Fetch(MatrixController.DataAccess.DBServer data)
        {
            this.DBServer_Id = data.DBServer_Id;
            this.DBServer_ServerName = data.DBServer_ServerName;
            this.DBServer_DBName = data.DBServer_DBName;
            this.DBServer_Username = data.DBServer_Username;
            // Global.SALT is passed in both of the last two positions. Encrypt in Child_Insert
            // uses the same pair, so the two calls must stay matched or stored passwords will not
            // decrypt.
            this.DBServer_Password = CypherUtility.Decrypt<TripleDESCryptoServiceProvider>(data.DBServer_Password, Global.SALT, Global.SALT);
            // For example, server SQL01 and database Sales display as "SQL01 | Sales".
            this.DBServer_Display = DBServer_ServerName + " | " + DBServer_DBName;
            // MarkOld flags the object as already stored, so a later save does not insert it
            // again.
            MarkOld();
        }

        /// <summary>
        /// Because this method is empty, edits made to a fetched server never reach the database.
        /// </summary>
        private void Child_Update()
        {
            /* Nothing to do here as Once a DBServer is added, it is added.  Will not Allow User to Change "Login" */
        }

        private void Child_Insert()
        {
            // Only a dirty object is written, which skips a fetched entry that was marked old and
            // never changed.
            if (this.IsDirty)
            {
                using (var ctx = ObjectContextManager<MatrixController.DataAccess.VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
                {
                    try
                    {
                        // The match ignores case on both the server and the database name.
                        // SingleOrDefault throws if two stored rows already match, and that
                        // exception goes to the catch below.
                        var duplicate = ctx.ObjectContext.DBServers.Where(r => r.DBServer_ServerName.ToLower() == DBServer_ServerName.ToLower() && r.DBServer_DBName.ToLower() == DBServer_DBName.ToLower()).SingleOrDefault();
                        // When a match exists, nothing is saved. The parent list is marked invalid
                        // and given a duplication message instead.
                        if (duplicate == null)
                        {
                            // This runs before the entity is built, so an exception from the check
                            // skips the save and ends up in the catch's error message.
                            Database.CheckVBMasterErrorLogDBConnection(DBServer_ServerName, DBServer_DBName, DBServer_Username, DBServer_Password);
                            var DBServer = new MatrixController.DataAccess.DBServer
                            {
                                DBServer_ServerName = this.DBServer_ServerName,
                                DBServer_DBName = this.DBServer_DBName,
                                DBServer_Username = this.DBServer_Username,
                                DBServer_Password = CypherUtility.Encrypt<TripleDESCryptoServiceProvider>(this.DBServer_Password, Global.SALT, Global.SALT)
                            };
                            ctx.ObjectContext.AddToDBServers(DBServer);
                            ctx.ObjectContext.SaveChanges();
                            // The generated key is read back after SaveChanges, replacing the -1
                            // placeholder id.
                            DBServer_Id = DBServer.DBServer_Id;
                        }
                        else
                        {
                            ((DBServers)Parent).IsObjectValid = false;
                            ((DBServers)Parent).ErrorMessage = "MSSQL Duplication. Added Server is already in the list.";
                        }
                    }
                    catch (Exception ex)
                    {
                        ((DBServers)Parent).IsObjectValid = false;
                        ((DBServers)Parent).ErrorMessage = ex.Message;
                    }
                }
            }
        }
        #endregion
    }
}
