/*
 * Read-only CSLA list that picks the next telemetry search edit to work on. A data-portal fetch
 * builds an entity connection string from the VBMaster SQL connection string and loads at most one
 * row. If any row is already marked Processing, the list stays empty. Otherwise the waiting or
 * unmarked row with the lowest EDLPosition is added. MarkAsProcessing and MarkAsDone reuse the
 * connection string stored during the fetch to set each listed row's Processed value.
 */
using System;
using System.Collections.Generic;
using Csla;
using MatrixController.Library;
using System.Data.SqlClient;
using Csla.Data;
using MatrixController.DataAccess;
using System.Linq;

namespace MatrixController.Library.VBDCS
{
    [Serializable]
    public class TelemetryStreamSearchEditList : ReadOnlyListBase<TelemetryStreamSearchEditList, TelemetryStreamSearchEditInfo>
    {
        /// <summary>
        /// This is set only in DataPortal_Fetch. The Mark methods depend on it, so they need an
        /// instance that came from a fetch.
        /// </summary>
        private string ConnectionString { get; set; }
        public static TelemetryStreamSearchEditList GetTelemetryStreamSearchEditByOne(Dictionary<string, string> configuration)
        {

            // The configuration must contain the "VBMaster" key; otherwise the dictionary indexer
            // throws KeyNotFoundException.
            var criteria = new Criteria() { SqlBuilder = new SqlConnectionStringBuilder(configuration["VBMaster"]), };

            return DataPortal.Fetch<TelemetryStreamSearchEditList>(criteria);
        }

        /// <summary>
        /// The private constructor means instances come only through DataPortal.Fetch.
        /// </summary>
        private TelemetryStreamSearchEditList() { }

        public void MarkAsProcessing()
        {
            // Each item opens its own context and saves separately, so a failure partway through
            // leaves earlier rows already updated.
            foreach (var item in this)
            {
                try
                {
                    using (var ctx = ObjectContextManager<DCS_TESTEntities>.GetManager(ConnectionString, false))
                    {
                        var target = ctx.ObjectContext.TelemetryStreamSearch_Edits.Where(r => r.ID == item.ID).SingleOrDefault();
                        // A row no longer found by ID is left alone, but SaveChanges still runs.
                        if (target != null)
                            target.Processed = (short)TelemetryStreamSearchEditBase.Enum.Processing;
                        ctx.ObjectContext.SaveChanges();
                    }
                }
                catch (Exception) { throw; }
            }
        }

        /// <summary>
        /// Same per-row steps as MarkAsProcessing, setting the Done value instead.
        /// </summary>
        public void MarkAsDone()
        {
            foreach (var item in this)
            {
                try
                {
                    using (var ctx = ObjectContextManager<DCS_TESTEntities>.GetManager(ConnectionString, false))
                    {
                        var target = ctx.ObjectContext.TelemetryStreamSearch_Edits.Where(r => r.ID == item.ID).SingleOrDefault();
                        if (target != null)
                            target.Processed = (short)TelemetryStreamSearchEditBase.Enum.Done;
                        ctx.ObjectContext.SaveChanges();
                    }
                }
                catch (Exception) { throw; }
            }
        }

        #region Settings

        [Serializable]
        private class Criteria
        {
            public SqlConnectionStringBuilder SqlBuilder { get; set; }
        }

        private void DataPortal_Fetch(Criteria crit)
        {
            // List-changed events are held off while the list is filled and switched back on after
            // loading.
            this.RaiseListChangedEvents = false;
            // The template from Global.GetConnectionString receives the data source, catalog, user
            // ID and password in that order.
            ConnectionString = string.Format(Global.GetConnectionString("DCS_TESTEntities"), crit.SqlBuilder.DataSource, crit.SqlBuilder.InitialCatalog, crit.SqlBuilder.UserID, crit.SqlBuilder.Password);
            try
            {
                using (var ctx = ObjectContextManager<DCS_TESTEntities>.GetManager(ConnectionString, false))
                {
                    var result = (from r in ctx.ObjectContext.TelemetryStreamSearch_Edits
                                  where r.Processed == (short)TelemetryStreamSearchEditBase.Enum.Processing
                                  orderby r.EDLPosition
                                  select r);

                    // A row already Processing blocks selection, which keeps one edit in progress
                    // at a time. For example, with no Processing rows and Waiting rows at
                    // EDLPosition 5 and 3 plus an unmarked row at 2, the row at 2 is chosen.
                    if (result.Count() == 0)
                    {
                        // Take(1) followed by SingleOrDefault yields the lowest-positioned
                        // candidate, or null when none remain.
                        var target = (from r in ctx.ObjectContext.TelemetryStreamSearch_Edits
                                      where r.Processed == null || r.Processed == (short)TelemetryStreamSearchEditBase.Enum.Waiting
                                      orderby r.EDLPosition
                                      select r).Take(1).SingleOrDefault();

                        // FetchChild builds the read-only info item from the entity row.
                        if (target != null)
                            this.Add(DataPortal.FetchChild<TelemetryStreamSearchEditInfo>(target));
                    }
                }
            }
            catch (Exception) { throw; }

            this.RaiseListChangedEvents = true;
        }

        #endregion
    }
}
