/*
 * Reads and writes rows of a stream log table through an Entity Framework object context managed
 * by CSLA's ObjectContextManager. Static factories create an instance whose
 * SqlConnectionStringBuilder is parsed from the VBMaster configuration entry. Its server,
 * database, user and password are then formatted into a connection-string template fetched by
 * name. A fetch fills StreamLogRawProperty with one row, or ListStreamLogRawProperty with all rows
 * of a given processing status. Save chooses insert or update from the ID of StreamLogRawProperty
 * and reports success through a private flag.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

using MatrixController.Library.VBDCS.Schema;
using MatrixController.DataAccess;
using Csla.Data;

namespace MatrixController.Library.VBMaster
{
    /// <summary>
    /// Holds either one log entry or a list of them; the connection settings live on the instance,
    /// so it must come from one of the static factories before any data method runs.
    /// </summary>
    public class StreamLogRawBase
    {

        StreamLogRawObject mStreamLogRawProperty = null;

        public StreamLogRawObject StreamLogRawProperty
        {
            get { return mStreamLogRawProperty; }
            set { mStreamLogRawProperty = value; }
        }

        List<StreamLogRawObject> mListStreamLogRawProperty = null;

        public List<StreamLogRawObject> ListStreamLogRawProperty
        {
            get { return mListStreamLogRawProperty; }
            set { mListStreamLogRawProperty = value; }
        }

        SqlConnectionStringBuilder SqlConnectionString { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Outcome of the last insert or update, returned by Save; starts false.
        /// </summary>
        bool result { get; set; }

        public static StreamLogRawBase CreateNewStreamLogRawBase(Dictionary<string, string> configuration)
        {

            StreamLogRawBase st = new StreamLogRawBase();
            // Throws KeyNotFoundException if the configuration has no VBMaster entry, and the
            // builder throws ArgumentException on a malformed connection string.
            st.SqlConnectionString = new SqlConnectionStringBuilder(configuration["VBMaster"]);
            return st;
        }


        /// <summary>
        /// If no row has the given ID, StreamLogRawProperty remains null. A negative ID takes the
        /// list branch of DataPortal_Fetch instead, with ProcessStatus 0, and fills
        /// ListStreamLogRawProperty.
        /// </summary>
        public static StreamLogRawBase GetOneStreamLogRawBase(Dictionary<string, string> configuration, int streamLogRawID)
        {

            StreamLogRawBase st = new StreamLogRawBase();
            st.SqlConnectionString = new SqlConnectionStringBuilder(configuration["VBMaster"]);
            st.DataPortal_Fetch(new Criteria() { StreamLogRawID = streamLogRawID });

            return st;
        }

        public static List<StreamLogRawObject> GetListStreamLogRawBaseByProcessStatus(Dictionary<string, string> configuration, int processStatus)
        {

            StreamLogRawBase st = new StreamLogRawBase();
            st.SqlConnectionString = new SqlConnectionStringBuilder(configuration["VBMaster"]);
            // The ID of -1 routes DataPortal_Fetch to the status query; the returned list is
            // empty, not null, when no row matches.
            st.DataPortal_Fetch(new Criteria() { ProcessStatus = processStatus, StreamLogRawID = -1 });

            return st.ListStreamLogRawProperty;
        }

        /// <summary>
        /// StreamLogRawProperty must be set first. An ID above 0 means the row already exists and
        /// only its PROCESSED value is written; 0 or a negative ID, including the -1 left by a
        /// failed insert, inserts a new row.
        /// </summary>
        public bool Save()
        {
            if (StreamLogRawProperty.StreamLogRawID > 0)
            {
                DataPortal_Update();
            }
            else
            {
                DataPortal_Insert();
            }

            // If the outer catch in DataPortal_Insert runs, it does not assign result, so Save
            // returns the value left from an earlier call (false on a new instance).
            return result;
        }



        /// <summary>
        /// A negative StreamLogRawID selects rows by ProcessStatus; any other value selects one row
        /// by ID.
        /// </summary>
        [Serializable()]
        private class Criteria
        {
            int mStreamLogRawID;
            public int StreamLogRawID
            {
                get { return mStreamLogRawID; }
                set { mStreamLogRawID = value; }
            }

            int mProcessStatus;
            public int ProcessStatus
            {
                get { return mProcessStatus; }
                set { mProcessStatus = value; }
            }
        }

        #region DAL BaseClass



        private void DataPortal_Insert()
        {
            // The named template is filled positionally with data source, catalog, user ID and
            // password as placeholders 0 to 3, so its placeholders must follow that order.
            string connectionString = Global.GetConnectionString("DCS_TESTEntities");
            

            string conn = String.Format(connectionString, SqlConnectionString.DataSource, SqlConnectionString.InitialCatalog, SqlConnectionString.UserID, SqlConnectionString.Password);
            try
            {
                // The manager is disposed at the end of the using block; false tells GetManager
                // that the argument is a full connection string rather than a configuration name.
                using (ObjectContextManager<DCS_TESTEntities> ctxMgr = ObjectContextManager<DCS_TESTEntities>.GetManager(conn, false))
                {
                    // StreamLogRawID is not copied; the database assigns it, and it is read back
                    // after SaveChanges.
                    StreamLogRaw streamLogRaw = new StreamLogRaw();
                    streamLogRaw.ID = StreamLogRawProperty.ID;
                    streamLogRaw.ISCI = StreamLogRawProperty.ISCI;
                    streamLogRaw.USERNAME = StreamLogRawProperty.USERNAME;

                    streamLogRaw.LOCATION = StreamLogRawProperty.LOCATION;
                    streamLogRaw.MARKIN = StreamLogRawProperty.MARKIN;
                    streamLogRaw.MARKOUT = StreamLogRawProperty.MARKOUT;
                    streamLogRaw.OFFSET = StreamLogRawProperty.OFFSET;
                    streamLogRaw.PROCESSED = StreamLogRawProperty.PROCESSED;
                    streamLogRaw.PRODUCTDATE = StreamLogRawProperty.PRODUCTDATE;
                    streamLogRaw.FormatIDKey = StreamLogRawProperty.FormatIDKey;
                    try
                    {
                        ctxMgr.ObjectContext.AddToStreamLogRaws(streamLogRaw);
                        ctxMgr.ObjectContext.SaveChanges();
                        StreamLogRawProperty.StreamLogRawID = streamLogRaw.StreamLogRawID;
                        result = true;
                    }
                    catch (Exception ex)
                    {
                        // Insert failures are written to the entry's own ErrorMessage, not to this
                        // class's ErrorMessage, which only DataPortal_Update sets. The -1 ID makes
                        // a later Save try an insert again.
                        StreamLogRawProperty.ErrorMessage = String.Format("{0} - {1} - {2} - {3}", ex.Message, ex.StackTrace, ex.InnerException != null ? ex.InnerException.Message : String.Empty, ex.StackTrace);
                        StreamLogRawProperty.StreamLogRawID = -1;
                        result = false;
                    }
                }
            }
            catch (Exception ex2)
            {
                // Failures while creating the context land here, and result is left unchanged.
                StreamLogRawProperty.ErrorMessage = String.Format("{0} - {1} - {2} - {3}", ex2.Message, ex2.StackTrace, ex2.InnerException != null ? ex2.InnerException.Message : String.Empty, ex2.StackTrace);
            }

        }

        private void DataPortal_Fetch(Criteria crit)
        {
            
            // Same connection-string template and placeholder order as DataPortal_Insert.
            string conn = String.Format(Global.GetConnectionString("DCS_TESTEntities"), SqlConnectionString.DataSource, SqlConnectionString.InitialCatalog, SqlConnectionString.UserID, SqlConnectionString.Password);
            try
            {
                using (ObjectContextManager<DCS_TESTEntities> ctxMgr = ObjectContextManager<DCS_TESTEntities>.GetManager(conn, false))
                {
                    if (crit.StreamLogRawID < 0)
                    {
                        // The status filter is translated into the database query and runs when
                        // ToList is called.
                        List<StreamLogRaw> streamLogRaws = ctxMgr.ObjectContext.StreamLogRaws.Where(item => item.PROCESSED == crit.ProcessStatus).ToList();
                        List<StreamLogRawObject> listStreamLogRaw = new List<StreamLogRawObject>();
                        
                        foreach (StreamLogRaw streamLogRaw in streamLogRaws)
                        {

                            StreamLogRawObject streamLogRawObjectTmp = new StreamLogRawObject();
                            streamLogRawObjectTmp.StreamLogRawID = streamLogRaw.StreamLogRawID;
                            streamLogRawObjectTmp.ID = streamLogRaw.ID;
                            streamLogRawObjectTmp.ISCI = streamLogRaw.ISCI;
                            streamLogRawObjectTmp.USERNAME = streamLogRaw.USERNAME;

                            streamLogRawObjectTmp.LOCATION = streamLogRaw.LOCATION;
                            streamLogRawObjectTmp.MARKIN = streamLogRaw.MARKIN;
                            streamLogRawObjectTmp.MARKOUT = streamLogRaw.MARKOUT;
                            // Null columns are replaced with -1 for OFFSET, PROCESSED and
                            // FormatIDKey and with the current local time for PRODUCTDATE, so a
                            // stored null cannot be told apart from a real -1 afterwards.
                            streamLogRawObjectTmp.OFFSET = streamLogRaw.OFFSET ?? -1;
                            streamLogRawObjectTmp.PROCESSED = streamLogRaw.PROCESSED ?? -1;
                            streamLogRawObjectTmp.FormatIDKey = streamLogRaw.FormatIDKey ?? -1;
                            streamLogRawObjectTmp.PRODUCTDATE = streamLogRaw.PRODUCTDATE ?? DateTime.Now;



                            listStreamLogRaw.Add(streamLogRawObjectTmp); 

                        }
                        ListStreamLogRawProperty = listStreamLogRaw;
                    }
                    else
                    {
                        // SingleOrDefault returns null when no row matches and throws if more than
                        // one row has the ID.
                        StreamLogRaw streamLogRaw = ctxMgr.ObjectContext.StreamLogRaws.Where(item => item.StreamLogRawID == crit.StreamLogRawID).SingleOrDefault();


                        if (streamLogRaw != null)
                        {
                            StreamLogRawObject streamLogRawObjectTmp = new StreamLogRawObject();
                            streamLogRawObjectTmp.StreamLogRawID = streamLogRaw.StreamLogRawID;
                            streamLogRawObjectTmp.ID = streamLogRaw.ID;
                            streamLogRawObjectTmp.ISCI = streamLogRaw.ISCI;
                            streamLogRawObjectTmp.USERNAME = streamLogRaw.USERNAME;

                            streamLogRawObjectTmp.LOCATION = streamLogRaw.LOCATION;
                            streamLogRawObjectTmp.MARKIN = streamLogRaw.MARKIN;
                            streamLogRawObjectTmp.MARKOUT = streamLogRaw.MARKOUT;
                            streamLogRawObjectTmp.OFFSET = streamLogRaw.OFFSET ?? -1;
                            streamLogRawObjectTmp.PROCESSED = streamLogRaw.PROCESSED ?? -1;
                            streamLogRawObjectTmp.FormatIDKey = streamLogRaw.FormatIDKey ?? -1;
                            streamLogRawObjectTmp.PRODUCTDATE = streamLogRaw.PRODUCTDATE ?? DateTime.Now;

                            StreamLogRawProperty = streamLogRawObjectTmp; 
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Fetch errors, unlike insert and update errors, are rethrown to the caller with
                // their original stack.
                throw;
            }

        }

        /// <summary>
        /// Writes only PROCESSED back; every other field of StreamLogRawProperty is ignored.
        /// </summary>
        private void DataPortal_Update()
        {
            string conn = String.Format(Global.GetConnectionString("DCS_TESTEntities"), SqlConnectionString.DataSource, SqlConnectionString.InitialCatalog, SqlConnectionString.UserID, SqlConnectionString.Password);
            try
            {
                using (ObjectContextManager<DCS_TESTEntities> ctxMgr = ObjectContextManager<DCS_TESTEntities>.GetManager(conn, false))
                {
                    try{
                        StreamLogRaw streamLogRaw = ctxMgr.ObjectContext.StreamLogRaws.Where(item => item.StreamLogRawID == StreamLogRawProperty.StreamLogRawID).SingleOrDefault();

                        if (streamLogRaw != null)
                            streamLogRaw.PROCESSED = StreamLogRawProperty.PROCESSED;
                        // SaveChanges runs even when the row was not found; result then reports
                        // false because nothing was updated.
                        ctxMgr.ObjectContext.SaveChanges();
                        result = streamLogRaw != null;
                    }catch(Exception ex){
                         ErrorMessage = String.Format("{0} - {1}", ex.Message, ex.StackTrace);
                        result = false;
                    }
                    
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = String.Format("{0} - {1}", ex.Message, ex.StackTrace);
                result = false;
            }
        }

        

        #endregion


    }
}
