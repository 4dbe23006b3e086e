/*
 * Loads the audio stream endpoints attached to one encode profile. The static
 * GetEncodeProfileAudioBase reads the "VBMaster" entry of the supplied configuration as a SQL
 * connection string and hands it to a fresh instance. It then calls DataPortal_Fetch directly,
 * which fills that instance's private Result list with one new EncodeProfileAudio per matching
 * row, and returns that list. The instance that runs the fetch only carries the connection
 * settings and the list; the returned items are separate objects.
 */
namespace MatrixController.Library.BRALANIX
{
    using System;
    using System.Linq;

    #region cache version
    public class EncodeProfileAudio
    {
        public string Source_IP { get; set; }

        public int Source_Port { get; set; }

        public string Restream_IP { get; set; }

        public int Restream_Port { get; set; }

        public int EncodeProfileID { get; set; }

        public static System.Collections.Generic.List<EncodeProfileAudio> GetEncodeProfileAudioBase(System.Collections.Generic.Dictionary<string, string> configuration, int encodeprofileID)
        {
            var cmd = new EncodeProfileAudio();
            // A missing "VBMaster" key makes the dictionary indexer throw KeyNotFoundException
            // before any query runs.
            cmd.SqlConnectionString = new System.Data.SqlClient.SqlConnectionStringBuilder(configuration["VBMaster"]);
            cmd.DataPortal_Fetch(new Criteria() { EncodeProfileID = encodeprofileID });
            return cmd.Result;
        }

        /// <summary>
        /// required for cache version of creating object
        /// </summary>
        public EncodeProfileAudio()
        {
            this.Result = new System.Collections.Generic.List<EncodeProfileAudio>();
        }

        [Serializable]
        private class Criteria
        {
            public int EncodeProfileID { get; set; }
        }

        private System.Collections.Generic.List<EncodeProfileAudio> Result { get; set; }

        private System.Data.SqlClient.SqlConnectionStringBuilder SqlConnectionString { get; set; }

        private void DataPortal_Fetch(Criteria crit)
        {
            // The text returned for "DCS_TESTEntities" is filled positionally with the data
            // source, catalog, user id and password taken from the VBMaster builder, in that
            // order.
            string connectionString = string.Format(Global.GetConnectionString("DCS_TESTEntities"), SqlConnectionString.DataSource, SqlConnectionString.InitialCatalog, SqlConnectionString.UserID, SqlConnectionString.Password);

            using (var ctx = Csla.Data.ObjectContextManager<MatrixController.DataAccess.DCS_TESTEntities>.GetManager(connectionString, false))
            {
                foreach (var item in ctx.ObjectContext.EncodeProfileAudios.Where(r => r.EncodeProfileID == crit.EncodeProfileID).ToList())
                {
                    var one = new EncodeProfileAudio();
                    one.Source_IP = item.AudioStreamSource.Source_IP;
                    // Ports are stored as text on the stream source and parsed here; int.Parse
                    // throws when a value is not a whole number, which ends the whole fetch with
                    // no partial result returned.
                    one.Source_Port = int.Parse(item.AudioStreamSource.Source_Port);
                    one.Restream_IP = item.AudioStreamSource.Restream_IP;
                    one.Restream_Port = int.Parse(item.AudioStreamSource.Restream_Port);
                    one.EncodeProfileID = crit.EncodeProfileID;
                    Result.Add(one);
                }
            }
        }
    }
    #endregion
}
