/*
 * Loads the KLV stream source addresses linked to one encode profile and returns them as a list of
 * flat objects. The static GetEncodeProfileKLV builds a throwaway instance and stores a connection
 * string builder parsed from the "VBMaster" configuration entry. It then calls the private
 * DataPortal_Fetch directly, without going through a data portal, and returns the Result list that
 * the fetch filled. The class is both the loader and the item type, so each returned item carries
 * its own empty Result list and a null connection builder.
 */
namespace MatrixController.Library.BRALANIX
{
    using System;
    using System.Linq;

    #region cache version
    public class EncodeProfileKLV
    {
        private string m_Source_IP;

        public string Source_IP
        {
            get
            {
                return m_Source_IP;
            }
            set
            {
                m_Source_IP = value;
            }
        }

        private int m_Source_Port;

        public int Source_Port
        {
            get
            {
                return m_Source_Port;
            }
            set
            {
                m_Source_Port = value;
            }
        }

        private string m_Restream_IP;

        public string Restream_IP
        {
            get
            {
                return m_Restream_IP;
            }
            set
            {
                m_Restream_IP = value;
            }
        }

        private int m_Restream_Port;

        public int Restream_Port
        {
            get
            {
                return m_Restream_Port;
            }
            set
            {
                m_Restream_Port = value;
            }
        }

        private int m_EncodeProfileID;

        public int EncodeProfileID
        {
            get
            {
                return m_EncodeProfileID;
            }
            set
            {
                m_EncodeProfileID = value;
            }
        }

        /// <summary>
        /// The configuration must contain a "VBMaster" key that holds a SQL Server connection
        /// string. A missing key throws from the dictionary indexer, and a malformed string throws
        /// from the SqlConnectionStringBuilder constructor. A profile with no KLV rows gives an
        /// empty list.
        /// </summary>
        public static System.Collections.Generic.List<EncodeProfileKLV> GetEncodeProfileKLV(System.Collections.Generic.Dictionary<string, string> configuration, int encodeprofileID)
        {
            var cmd = new EncodeProfileKLV();
            cmd.SqlConnectionString = new System.Data.SqlClient.SqlConnectionStringBuilder(configuration["VBMaster"]);
            cmd.DataPortal_Fetch(new Criteria() { EncodeProfileID = encodeprofileID });
            return cmd.Result;

        }

        /// <summary>
        /// required for cache version of creating object
        /// </summary>
        public EncodeProfileKLV()
        {
            // Result is created here so DataPortal_Fetch can append to it without a null check;
            // the items created inside the fetch each get an unused list of their own.
            this.Result = new System.Collections.Generic.List<EncodeProfileKLV>();
        }


        /// <summary>
        /// The criteria ID of this object
        /// </summary>
        [Serializable]
        private class Criteria
        {
            public int EncodeProfileID { get; set; }
        }

        private System.Collections.Generic.List<EncodeProfileKLV> Result { get; set; }

        private System.Data.SqlClient.SqlConnectionStringBuilder SqlConnectionString { get; set; }

        private void DataPortal_Fetch(Criteria crit)
        {
            string connectionString = null;
            // The DCS_TESTEntities connection string is used as a format template, and the four
            // values fill its positional placeholders in the order server, catalog, user id and
            // password.
            connectionString = string.Format(Global.GetConnectionString("DCS_TESTEntities"), SqlConnectionString.DataSource, SqlConnectionString.InitialCatalog, SqlConnectionString.UserID, SqlConnectionString.Password);

            try
            {
                using (var ctx = Csla.Data.ObjectContextManager<MatrixController.DataAccess.DCS_TESTEntities>.GetManager(
               connectionString, false))
                {
                    // ToList loads all matching profile rows before the loop, so the per-row
                    // source queries below run after the first result set has been fully read, all
                    // inside the same context.
                    var encProfileKLV = ctx.ObjectContext.EncodeProfileKLVs.Where(item => item.EncodeProfileID == crit.EncodeProfileID).ToList();


                    foreach (var item in encProfileKLV)
                    {
                        // Each KLV row costs one extra query. SingleOrDefault throws if two
                        // sources share the id, and a missing source leaves streamsource null, so
                        // the next line throws NullReferenceException.
                        var streamsource = ctx.ObjectContext.KLVStreamSources.Where(a => a.KLVStreamSourceID == item.KLVStreamSourceID).SingleOrDefault();
                        var one = new EncodeProfileKLV();
                        one.Source_IP = streamsource.Source_IP;
                        // Ports are stored as text and parsed here, so "5000" becomes 5000. A
                        // value that is not an integer throws and ends the whole fetch, and no
                        // list is returned.
                        one.Source_Port = int.Parse(streamsource.Source_Port);
                        one.Restream_IP = streamsource.Restream_IP;
                        one.Restream_Port = int.Parse(streamsource.Restream_Port);
                        one.EncodeProfileID = crit.EncodeProfileID;
                        Result.Add(one);
                    }
                }
            }
            catch (Exception)
            {
                // The bare rethrow keeps the original stack trace, so callers see query and
                // parsing exceptions unchanged.
                throw;
            }
        }
    }
    #endregion
}
