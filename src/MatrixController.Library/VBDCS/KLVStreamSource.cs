/*
 * Reads every KLV stream source row of a given type from the database described by the "VBMaster"
 * connection settings and returns the rows as KLVStreamSource objects. The static factory builds a
 * helper instance that only carries the connection builder and a Result list. DataPortal_Fetch
 * fills that list with new instances, one per row, and the factory returns the list rather than
 * the helper.
 */
namespace MatrixController.Library.VBDCS
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using Csla;
   using System.Data.SqlClient;
   using System.ServiceModel;
   using MatrixController.DataAccess;

     public class KLVStreamSource
    {     
        public int KLVStreamSourceID { get; set; }
        public string Source_IP { get; set; }
        public string Source_Port { get; set; }
        public string Restream_IP { get; set; }
        public string Restream_Port { get; set; }
        public bool Capture { get; set; }
        public bool Production { get; set; }

        private List<KLVStreamSource> Result { get; set; }

        private SqlConnectionStringBuilder SqlConnectionString { get; set; }

        [Serializable()]
        private class Criteria
        {
            public string KlvType { get; set; }
        }

      public static List<KLVStreamSource> GetKLVStreamSource(Dictionary<string, string> configuration , string klvType)
      {
          KLVStreamSource child = new KLVStreamSource();
          // Throws KeyNotFoundException if configuration has no "VBMaster" entry.
          child.SqlConnectionString = new SqlConnectionStringBuilder(configuration["VBMaster"]);
          child.DataPortal_Fetch(new Criteria { KlvType = klvType });
          return child.Result;
      }

        private KLVStreamSource()
        {
            // Every instance, including each returned row object, gets its own empty Result list.
            Result = new List<KLVStreamSource>();
        }

        private void DataPortal_Fetch(Criteria crit)
        {
            string connectionString = string.Format(Global.GetConnectionString("DCS_TESTEntities"), SqlConnectionString.DataSource, SqlConnectionString.InitialCatalog, SqlConnectionString.UserID, SqlConnectionString.Password);
            try
            {
                using (var ctx = Csla.Data.ObjectContextManager<DCS_TESTEntities>.GetManager(connectionString, false))
                {
                    // The type match ignores case because both sides are lowered, so "Video" and
                    // "VIDEO" select the same rows; when nothing matches, the returned list is
                    // empty.
                    var records = ctx.ObjectContext.KLVStreamSources.Where(item => item.KlvType.ToLower() == crit.KlvType.ToLower()).ToList();
                    foreach (var record in records)
                    {
                        KLVStreamSource child = new KLVStreamSource();

                        child.KLVStreamSourceID = record.KLVStreamSourceID;
                        child.Source_IP = record.Source_IP;
                        child.Source_Port = record.Source_Port;
                        child.Restream_IP = record.Restream_IP;
                        child.Restream_Port = record.Restream_Port;
                        child.Capture = record.Capture.GetValueOrDefault(false);
                        // A null Capture defaults to false, but a null Production defaults to
                        // true.
                        child.Production = record.Production.GetValueOrDefault(true);

                        Result.Add(child);
                    }

                }
            }
            catch (Exception)
            {
                // Query and connection errors reach the caller unchanged.
                throw;
            }
        }
    }
}
