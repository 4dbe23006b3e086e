/*
 * Reads one TelemetryStreamSearch_Edits row by ID, keeping its ID and Processed status, and writes
 * a changed status back to that row. The static factory builds an instance, parses the "VBMaster"
 * configuration entry into SqlConnectionString and then fetches; Save depends on that builder, so
 * instances must come from the factory. Fetch and update both fill the "DCS_TESTEntities"
 * connection template with the builder's server, catalog, user and password. Save writes only when
 * a row was found and Id is above zero.
 */
using Csla.Data;
using MatrixController.DataAccess;
using Csla;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Data.Objects;

namespace MatrixController.Library.VBDCS
{
    public class TelemetryStreamSearchEditBase
    {
        /// <summary>
        /// Waiting and Processing are aliases: Waiting equals Ready (0), Processing equals Process
        /// (1), and Done is 2, so these numbers are what the Processed column stores.
        /// </summary>
        public enum Enum
        {
            Ready,
            Process,
            Done,
            Waiting = Ready,
            Processing = Process
        };

        public Enum Process { get; set; }

        /// <summary>
        /// Stays 0 when the requested id is not positive or no row matches, which makes Save do
        /// nothing.
        /// </summary>
        public long Id { get; set; }

        SqlConnectionStringBuilder SqlConnectionString { get; set; }


        public static TelemetryStreamSearchEditBase GetOneTelemetryStreamSearchEditBase(Dictionary<string, string> configuration, long id)
        {
            
                var editBase = new TelemetryStreamSearchEditBase();
                // The indexer throws KeyNotFoundException if the dictionary has no "VBMaster"
                // entry.
                editBase.SqlConnectionString = new SqlConnectionStringBuilder(configuration["VBMaster"]);
                editBase.DataPortal_Fetch(new Criteria() { id = id });
                return editBase;
            
        }

        public void Save()
        {
            if (Id > 0)
                DataPortal_Update();
        }


        [Serializable()]
        private class Criteria
        {
            public long id
            {
                get;
                set;
            }
        }

        void DataPortal_Fetch(Criteria crit)
        {

            // The template's placeholders receive, in order, DataSource, InitialCatalog, UserID
            // and Password.
            string connectionString = string.Format(Global.GetConnectionString("DCS_TESTEntities"), SqlConnectionString.DataSource, SqlConnectionString.InitialCatalog, SqlConnectionString.UserID, SqlConnectionString.Password);

            try
            {
                using (var ctx = ObjectContextManager<DCS_TESTEntities>.GetManager(connectionString, false))
                {

                    if (crit.id > 0)
                    {
                        // SingleOrDefault gives null for no match and throws if more than one row
                        // has this ID.
                        var q = ctx.ObjectContext.TelemetryStreamSearch_Edits.Where(item => item.ID == crit.id).SingleOrDefault();
                        if (q != null)
                        {
                            this.Id = q.ID;
                            // A null Processed becomes 0, i.e. Ready; a stored 2 becomes Done.
                            this.Process = (Enum)q.Processed.GetValueOrDefault();
                        }
                    }
                   
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        void DataPortal_Update()
        {

                string connectionString = string.Format(Global.GetConnectionString("DCS_TESTEntities"), SqlConnectionString.DataSource, SqlConnectionString.InitialCatalog, SqlConnectionString.UserID, SqlConnectionString.Password);
                try
                {
                    using (var ctx = ObjectContextManager<DCS_TESTEntities>.GetManager(connectionString, false))
                    {
                        try
                        {

                            // If the row has been removed since the fetch, nothing is changed, and
                            // SaveChanges below still runs with no pending edits.
                            var edit = ctx.ObjectContext.TelemetryStreamSearch_Edits.Where(item => item.ID == this.Id).SingleOrDefault();
                            if (edit !=null)
                                edit.Processed = (short)this.Process;

                            ctx.ObjectContext.SaveChanges();                           
                        }
                        catch (Exception ex)
                        {
                            throw;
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
