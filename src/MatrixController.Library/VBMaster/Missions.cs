/*
 * Loads a bindable list of Mission children through the CSLA data portal, from a database named at
 * call time. Each static factory fills a private Criteria with the database, an optional name and
 * a factory type, and passes it to DataPortal.Fetch, which runs DataPortal_Fetch. That method
 * writes an audit entry, builds a connection string from the criteria's server, database name and
 * credentials, and picks one of four query paths by type and by whether a name was given, adding
 * one child per result. Errors raised while querying are logged to the audit and swallowed, so the
 * caller still gets a list, possibly empty or partly filled. DataPortal_Update walks deleted and
 * current children when the list is saved.
 */
using System;
using System.Linq.Expressions;
using System.Linq;
using MatrixController.DataAccess;
using Csla;
using Csla.Data;
using System.Data.SqlClient;
using MatrixController.Library;

namespace MatrixController.Library.VBMaster
{
    [Serializable()]
    public class Missions : BusinessBindingListBase<Missions, Mission>
    {
        /// <summary>
        /// Carries the fetch parameters through the data portal, which is why it is marked
        /// Serializable.
        /// </summary>
        [Serializable()]
        private class Criteria
        {


            private DBSchema _Database;

            public DBSchema Database
            {
                get { return _Database; }
                set { _Database = value; }
            }


            /// <summary>
            /// When null or empty, the fetch lists every entry for the factory type; otherwise it
            /// adds exactly one child for this name.
            /// </summary>
            private string _missionName;

            public string missionName
            {
                get { return _missionName; }
                set { _missionName = value; }
            }

            /// <summary>
            /// Chooses the client value used in the queries: Mission maps to "ARCHIVE" and
            /// TargetFolder to "TARGET FOLDER".
            /// </summary>
            public enum FactoryTypeEnum
            {
                Mission = 0,
                TargetFolder = 1
            }

            private FactoryTypeEnum _FactoryType;

            public FactoryTypeEnum FactoryType
            {
                get { return _FactoryType; }
                set { _FactoryType = value; }
            }


        }


        public static Missions GetTargetFolderAll(DBSchema db)
        {
            return DataPortal.Fetch<Missions>(new Criteria()
            {
                Database = db,
                FactoryType = Criteria.FactoryTypeEnum.TargetFolder
            });
        }

        /// <summary>
        /// The name is matched against ISCI, not PRODUCT, and the resulting child always gets a
        /// count of 1.
        /// </summary>
        public static Missions GetOneTargetFolerByProductName(DBSchema db, string mission)
        {
            return DataPortal.Fetch<Missions>(new Criteria()
            {
                Database = db,
                missionName = mission,
                FactoryType = Criteria.FactoryTypeEnum.TargetFolder
            });
        }


        public static Missions GetMissionsAll(DBSchema db)
        {
            return DataPortal.Fetch<Missions>(new Criteria()
            {
                Database = db,
                FactoryType = Criteria.FactoryTypeEnum.Mission
            });
        }

        /// <summary>
        /// The name is matched against PRODUCT; the child gets the earliest data date and a count
        /// of matching formats.
        /// </summary>
        public static Missions GetOneMissionByProductName(DBSchema db, string mission)
        {
            return DataPortal.Fetch<Missions>(new Criteria()
            {
                Database = db,
                missionName = mission,
                FactoryType = Criteria.FactoryTypeEnum.Mission
            });
        }

        private void DataPortal_Fetch(
        Criteria crit)
        {
            // ListChanged events are silenced while children are added and switched back on at the
            // end of the method.
            this.RaiseListChangedEvents = false;

            MatrixController.Library.SysAudit.SysAuditCommand.ExecuteCommand(base.GetType().FullName, crit.Database.DBName, "Mission Purge", string.Format("{0} - {1} Command.", "DataPortal_Fetch", "Purge"), MatrixController.Library.Enums.AuditResult.EXECUTE);

            // The configured template has four placeholders, filled in order with server, database
            // name, username and password.
            string Connection = Global.GetConnectionString("DCS_TESTEntities");
            Connection = string.Format(Connection, crit.Database.Server, crit.Database.DBName, crit.Database.Username, crit.Database.Password);

            var context = ObjectContextManager<DCS_TESTEntities>.GetManager(Connection, false);

            try
            {
                // Only the two defined enum values set a client string; both checks run, but at
                // most one can match.
                string ClientString = string.Empty;
                if (crit.FactoryType == Criteria.FactoryTypeEnum.TargetFolder)
                    ClientString = "TARGET FOLDER";
                if (crit.FactoryType == Criteria.FactoryTypeEnum.Mission)
                    ClientString = "ARCHIVE";

                if (!string.IsNullOrEmpty(crit.missionName))
                {
                    if (crit.FactoryType == Criteria.FactoryTypeEnum.Mission)
                    {
                        // Earliest non-null FDATE among DATA formats joined to bank rows for this
                        // product; Take(1) with FirstOrDefault gives null when nothing matches.
                        var TheQuery = (from F in context.ObjectContext.FORMATs
                                        join B in context.ObjectContext.MAINBANKs on F.ISCI equals B.ISCI
                                        where (
                                        B.Client == ClientString &&
                                        B.PRODUCT == crit.missionName
                                        && F.FORMAT1 == "DATA"
                                         && F.FDATE != null
                                        )
                                        orderby F.FDATE
                                        select F.FDATE).Take(1);

                        DateTime? theTop = TheQuery.FirstOrDefault();

                        // This count does not require FDATE, so it can exceed the dated rows. For
                        // product "ABC", an ISCI such as "ABC_01" counts, while "ABC" alone does
                        // not.
                        long? count = (from F in context.ObjectContext.FORMATs
                                     join C in context.ObjectContext.MAINBANKs on F.ISCI equals C.ISCI
                                     where (
                                     C.Client == ClientString &&
                                     C.PRODUCT == crit.missionName
                                     && F.FORMAT1 == "DATA"
                                     && F.ISCI.Contains(C.PRODUCT + "_")
                                     )
                                     select F).Count();

                        // One child is added even when theTop is null and count is zero.
                        this.Add(DataPortal.FetchChild<Mission>(crit.missionName, theTop, count, crit.Database));
                    }
                    else
                    {

                        // Same earliest-date query as the Mission path, but keyed on ISCI equal to
                        // the given name.
                        var TheQuery = (from F in context.ObjectContext.FORMATs
                                        join B in context.ObjectContext.MAINBANKs
                                        on F.ISCI equals B.ISCI
                                        where (B.Client == ClientString &&
                                        B.ISCI == crit.missionName
                                        && F.FORMAT1 == "DATA"
                                        &&  F.FDATE != null
                                        )
                                        orderby F.FDATE
                                        select F.FDATE).Take(1);

                        DateTime? theTop = TheQuery.FirstOrDefault();

                        // The long literal gives the child fetch a long count, the same type as
                        // the Mission path supplies.
                        this.Add(DataPortal.FetchChild<Mission>(crit.missionName, theTop, 1L, crit.Database));

                       
                    }
                    
                }
                else


                {

                    // With no name, every distinct product under the client becomes a child built
                    // from just its name and database.
                    if (crit.FactoryType == Criteria.FactoryTypeEnum.Mission)
                    {
                        // This should be the complete mission return for the base
                        var Products = (from B in context.ObjectContext.MAINBANKs
                                        where (B.Client == ClientString)
                                        orderby B.PRODUCT
                                        select B.PRODUCT).Distinct();

                        foreach (string TempProduct in Products)
                        {
                            this.Add(DataPortal.FetchChild<Mission>(TempProduct, crit.Database));
                        }
                    }


                    if (crit.FactoryType == Criteria.FactoryTypeEnum.TargetFolder)
                    {
                        // The stored procedure gets a fixed start date, the server's current time
                        // and four fixed numeric arguments, and each result row becomes one child.
                        DateTime start_date = new DateTime(1753, 1, 1);
                        var sp = context.ObjectContext.up_Geo_TF_Simple(start_date, Global.SQLGetCurrentDateTime(), -180, -90, 180, 90);

                        foreach (MatrixController.DataAccess.up_Geo_TF_Simple_Result result in sp)
                        {
                            this.Add(DataPortal.FetchChild<Mission>(result, crit.Database));
                        }
                    }


                }

            }
            catch (Exception ex)
            {
                // The exception is logged with ERROR and not rethrown; any children added before
                // the failure stay in the list.
                MatrixController.Library.SysAudit.SysAuditCommand.ExecuteCommand(base.GetType().FullName, crit.Database.DBName, "Mission Purge", string.Format("{0} - {1}.", "DataPortal_Fetch - Problem LMV_APP.up_Geo_TF_Simple", ex.Message), MatrixController.Library.Enums.AuditResult.ERROR);

            }
            finally
            {
                // Runs whether or not the queries succeed, so the context is released on every
                // path through the try.
                if (context != null)
                    context.Dispose();
            }


            // The COMPLETED audit entry is written even after an error has been logged.
            MatrixController.Library.SysAudit.SysAuditCommand.ExecuteCommand(base.GetType().FullName, crit.Database.DBName, "Mission Purge", string.Format("{0} - {1} Command.", "DataPortal_Fetch", "Purge"), MatrixController.Library.Enums.AuditResult.COMPLETED);

            this.RaiseListChangedEvents = true;
        }



        /// <summary>
        /// First loops once per deleted item, then clears DeletedList so those items are not
        /// visited again, then loops once per remaining child; events are suppressed throughout.
        /// </summary>
        protected override void DataPortal_Update()
        {
            this.RaiseListChangedEvents = false;
            // Called first to process any deletions.
            for (int i = 0; i < this.DeletedList.Count(); i++)
            {
                Child_Update();
            }
            // Once all deleted child objects are processed
            // the DeletedList is no longer needed.
            base.DeletedList.Clear();
            // Called second to process all other child objects
            for (int i = 0; i < this.Count(); i++)
            {
                Child_Update();
            }
            this.RaiseListChangedEvents = true;
        }



    }
}
