/*
 * Loads the encode profile row for one channel from the database described by the "VBMaster"
 * connection settings and exposes it as an EncodeProfileObject. It can write back only that
 * profile's stream status. GetOneEncodeProfileBase sets the connection builder before fetching,
 * and Save reuses both that builder and the Channel of the loaded object, so Save depends on an
 * instance created by that factory.
 */
namespace MatrixController.Library.VBDCS
{
    using System;
    using System.Linq;
    using System.ServiceModel;
    using Csla;
    using System.Data.SqlClient;
    using System.Collections.Generic;
    using MatrixController.Library.VBDCS.Schema;
    using MatrixController.DataAccess;

    public class EncodeProfileBase
    {
        public EncodeProfileObject EncodeProfileObjectProperty { get; set; }

        [Serializable()]
        private class Criteria
        {
           public int ChannelNumber { get; set; }
        }

        private SqlConnectionStringBuilder SqlConnectionString { get; set; }

        public static EncodeProfileBase GetOneEncodeProfileBase(Dictionary<string, string> configuration, int channelNumber)
        {
            EncodeProfileBase child = new EncodeProfileBase();
            // configuration must contain a "VBMaster" entry, or the Dictionary indexer throws
            // KeyNotFoundException.
            child.SqlConnectionString = new SqlConnectionStringBuilder(configuration["VBMaster"]);
           child.DataPortal_Fetch(new Criteria { ChannelNumber = channelNumber });
            return child;
        }

        /// <summary>
        /// Set by DataPortal_Update and returned by Save; it is true only when a matching row was
        /// found and the save did not throw.
        /// </summary>
        private bool result { get; set; }
        public bool Save()
        {
            DataPortal_Update();
            return result;
        }

        #region Data Access

        private void DataPortal_Fetch(Criteria crit)
        {
            // The named connection-string template is filled with the server, database, user and
            // password parsed from the VBMaster string, in that order.
            string connectionString = string.Format(Global.GetConnectionString("DCS_TESTEntities"), SqlConnectionString.DataSource, SqlConnectionString.InitialCatalog, SqlConnectionString.UserID, SqlConnectionString.Password);

            try
            {
                using (var ctx = Csla.Data.ObjectContextManager<DCS_TESTEntities>.GetManager(connectionString, false))
                {
                    // SingleOrDefault throws if several rows share the channel; when none match,
                    // EncodeProfileObjectProperty is left unassigned.
                    var data = ctx.ObjectContext.EncodeProfiles.Where(item => item.Channel == crit.ChannelNumber).SingleOrDefault();

                    if (data != null)
                    {
                        var temp = new EncodeProfileObject();
                        temp.ID = data.ID;
                        // A null channel becomes -1 and, below, a null Production becomes false.
                        temp.Channel = data.Channel.GetValueOrDefault(-1);
                        // Only the exact text "Streaming" maps to true; any other value, including
                        // null, gives false.
                        temp.StreamStatus = data.StreamStatus == "Streaming" ? true : false;
                        temp.Setting10Val = data.Setting10Val;
                        temp.Setting1Val = data.Setting1Val;
                        temp.AlternativeStreamURL = data.AlternativeStreamURL;
                        temp.BaseISCI = data.FileName;
                        temp.Production = data.Production.GetValueOrDefault(false);

                        EncodeProfileObjectProperty = temp;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void DataPortal_Update()
        {
            string connectionString = string.Format(Global.GetConnectionString("DCS_TESTEntities"), SqlConnectionString.DataSource, SqlConnectionString.InitialCatalog, SqlConnectionString.UserID, SqlConnectionString.Password);

            try
            {
                using (var ctx = Csla.Data.ObjectContextManager<DCS_TESTEntities>.GetManager(connectionString, false))
                {
                    try
                    {
                        var encodeProfile = ctx.ObjectContext.EncodeProfiles.Where(item => item.Channel == EncodeProfileObjectProperty.Channel).SingleOrDefault();
                        // True is written back as "Streaming" and false as "Stopped"; no other
                        // column is changed.
                        if (encodeProfile != null) encodeProfile.StreamStatus = EncodeProfileObjectProperty.StreamStatus ? "Streaming" : "Stopped";

                        // SaveChanges runs even when no row matched, and in that case result is
                        // false.
                        ctx.ObjectContext.SaveChanges();
                        result = encodeProfile != null;
                    }
                    catch (Exception e)
                    {
                        // Any failure in the query or the save is not passed on; it shows only as
                        // a false result from Save.
                        result = false;
                    }
                }
            }
            catch (Exception e)
            {
                result = false;
            }
        }
        #endregion
    }
}
