/*
 * Looks up one WebRoots row by its WebFormat key and exposes that row's format, web root and
 * folder path. Both factory methods set the private key and the raw "VBMaster" connection string
 * in an initializer and run the command through DataPortal.Execute. DataPortal_Execute then
 * rebuilds an entity connection from that string's server, catalog and credentials.
 * ProductionFolderFormatCommand fixes the key to "PRODUCT" and hands back only the folder path.
 */
using System;
using System.Data.Objects;
using System.Data.Objects.DataClasses;
using System.Linq;
using Csla;
using Csla.Data;
using MatrixController.DataAccess;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace MatrixController.Library.VBDCS
{   
    [Serializable()]
    public class WebRootCommand : CommandBase<WebRootCommand>
    {
        #region Business Properties 
        private String _webFormat;
        private String _webRoot;
        private String _folderPath;
        private String _webFormatProperty;
        private String _connectionString;

        public String WebFormat
        {
            get { return _webFormat; }
            set { _webFormat = value; }
        }

        public String WebRoot
        {
            get { return _webRoot; }
            set { _webRoot = value; }
        }

        public String FolderPath
        {
            get { return _folderPath; }
            set { _folderPath = value; }
        }

        /// <summary>
        /// A private input, set only through the factory initializers; the public properties are
        /// the outputs filled by DataPortal_Execute.
        /// </summary>
        private String WebFormatProperty
        {
            get { return _webFormatProperty; }
            set { _webFormatProperty = value; }
        }

        private String connectionString
        {
            get { return _connectionString; }
            set { _connectionString = value; }
        }
        #endregion
        #region Factory Methods
        /// <summary>
        /// Returns null when no PRODUCT row exists, because FolderPath is then never assigned.
        /// </summary>
        public static String ProductionFolderFormatCommand(Dictionary<string, string> configuration)
        {
            var folderCommand = DataPortal.Execute<WebRootCommand>(new WebRootCommand()
                                                          {
                                                              WebFormatProperty = "PRODUCT",
                                                              connectionString = configuration["VBMaster"]
                                                          });
            return folderCommand.FolderPath;
        }

        public static WebRootCommand GetWebRootByFormat(Dictionary<string, string> configuration, string webFormatProperty)
        {
            return DataPortal.Execute<WebRootCommand>(new WebRootCommand()
                                                          {
                                                              WebFormatProperty = webFormatProperty,
                                                              connectionString = configuration["VBMaster"]
                                                          });
        }
        #endregion
        #region Constructor
        private WebRootCommand()
        { /* Require use of factory methods */ }
        #endregion
        #region Data Access
        protected override void DataPortal_Execute()
        {
            // The stored value must be a valid SQL connection string; its four parts are placed
            // into the entity connection template in the order shown.
            var s = new SqlConnectionStringBuilder(connectionString);
            string connString = string.Format(Global.GetConnectionString("DCS_TESTEntities"),
                s.DataSource, s.InitialCatalog, s.UserID, s.Password);
            using (var ctx = ObjectContextManager<DCS_TESTEntities>.GetManager(connString, false))
            {
                // Zero matches give null and leave all outputs null. More than one row with the
                // same format makes SingleOrDefault throw InvalidOperationException.
                var result = ctx.ObjectContext.WebRoots.SingleOrDefault(r => r.WebFormat == WebFormatProperty);

                if (result != null)
                {
                    WebFormat = result.WebFormat;
                    WebRoot = result.WebRoot1;
                    // Strips embedded newline sequences, e.g. "D:\Media" followed by a newline
                    // becomes "D:\Media". A matching row needs a non-null FolderPath, because
                    // Replace is called on it.
                    FolderPath = result.FolderPath.Replace(Environment.NewLine, "");
                }
            }
        }
        #endregion
    }
}
