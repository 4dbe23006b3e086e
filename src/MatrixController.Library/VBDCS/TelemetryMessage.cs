/*
 * Loads the telemetry rows for one KLV stream source and returns them as a list of
 * TelemetryMessage objects. GetTelemetryMessage creates a holder instance and parses the
 * "VBMaster" configuration entry into a SqlConnectionStringBuilder. It then calls DataPortal_Fetch
 * directly rather than through a data portal. DataPortal_Fetch rebuilds an entity connection from
 * that builder, calls SensorData_DemoData and appends one new TelemetryMessage per row to the
 * holder's Result list. The caller gets that list, and the holder is then dropped.
 */
using System;
using System.Collections.Generic;
using System.Data.Objects;
using System.Data.Objects.DataClasses;
using Csla;
using Csla.Data;
using MatrixController.DataAccess;
using System.Data.SqlClient;


namespace MatrixController.Library.VBDCS
{
    public class TelemetryMessage
    {
        /// <summary>
        /// Carries the stream source id from GetTelemetryMessage into DataPortal_Fetch.
        /// </summary>
        [Serializable()]
        private class Criteria
        {
            private int _klvStreamSourceID;

            public int KLVStreamSourceID { get { return _klvStreamSourceID; } set { _klvStreamSourceID = value; } }
        }

        #region "Private Member Variables"
        private int _klvStreamSourceID;
        private string _latitude;
        private string _longitude;
        private string _height;
        private string _speed;
        private string _heading;
        private string _acaddr;
        private string _time_HR;
        /// <summary>
        /// Each instance gets its own empty list from the constructor, but only the holder built in
        /// GetTelemetryMessage is filled; the per-row items keep an empty list.
        /// </summary>
        private List<TelemetryMessage> _result;
        /// <summary>
        /// Set only on the holder instance; the per-row items leave it null.
        /// </summary>
        private SqlConnectionStringBuilder _connectionString;
        #endregion
        #region "Public Properties"
        public int KLVStreamSourceID { get { return _klvStreamSourceID; } set { _klvStreamSourceID = value; } }
        public string LATITUDE {get {return _latitude;}set{_latitude = value;}}
        public string LONGITUDE { get { return _longitude; } set { _longitude = value; } }
        public string HEIGHT { get { return _height; } set { _height = value; } }
        public string SPEED { get { return _speed; } set { _speed = value; } }
        public string HEADING { get { return _heading; } set { _heading = value; } }
        public string ACADDR { get { return _acaddr; } set { _acaddr = value; } }
        public string TIME_HR { get { return _time_HR; } set { _time_HR = value; } }
        private List<TelemetryMessage> Result { get { return _result; } set { _result = value; } }
        private SqlConnectionStringBuilder SqlConnectionString { get { return _connectionString; } set { _connectionString = value; } }
        #endregion
        private TelemetryMessage()
        {
            Result = new List<TelemetryMessage>();
        }

        /// <summary>
        /// The configuration must contain a "VBMaster" key, or the dictionary indexer throws
        /// KeyNotFoundException; when the source has no rows the result is an empty list.
        /// </summary>
        public static List<TelemetryMessage> GetTelemetryMessage(Dictionary<string, string> configuration, int kLVStreamSourceID)
        {
            var tm = new TelemetryMessage();
            tm.SqlConnectionString = new SqlConnectionStringBuilder(configuration["VBMaster"]);
            tm.DataPortal_Fetch(new Criteria() { KLVStreamSourceID = kLVStreamSourceID });
            return tm.Result;
        }

        private void DataPortal_Fetch(Criteria crit)
        {
            // The entity connection template is filled with the data source, catalog, user and
            // password of the VBMaster connection string, in that order, so the entities reach the
            // same server with the same credentials.
            string connectionString = string.Format(Global.GetConnectionString("DCS_TESTEntities"),
                            this.SqlConnectionString.DataSource,
                            this.SqlConnectionString.InitialCatalog,
                            this.SqlConnectionString.UserID,
                            this.SqlConnectionString.Password);             
            try
            {
                // The false argument makes the manager treat the first argument as a full
                // connection string rather than a configuration name.
                using (var ctx = ObjectContextManager<DCS_TESTEntities>.GetManager(connectionString, false))
                {
                    var result = ctx.ObjectContext.SensorData_DemoData(crit.KLVStreamSourceID);
                    foreach (var row in result)
                    {
                        TelemetryMessage tm = new TelemetryMessage();
                        // The stream id comes from the criteria, not the row, so every item in one
                        // result carries the requested id.
                        tm.KLVStreamSourceID = crit.KLVStreamSourceID;
                        tm.LATITUDE = row.LATITUDE;
                        tm.LONGITUDE = row.LONGITUDE;
                        tm.HEIGHT = row.HEIGHT;
                        tm.SPEED = row.SPEED;
                        tm.HEADING = row.HEADING;
                        tm.ACADDR = row.ACADDR;
                        tm.TIME_HR = row.TIME_HR;
                        Result.Add(tm);
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }
    }
}
