/*
 * Fetches up to 2000 of the newest processing products, by ProductDate, from a database chosen at
 * call time, and exposes them as a read-only list of ProcessingProductInfo children. The factory
 * passes a DBSchema through the CSLA data portal; the fetch builds the connection string from it
 * and creates one child per row.
 */
namespace MatrixController.Library.VBMaster
{
    using System;
    using System.Linq;
    using Csla;

    /// <summary>
    /// This Object is a list that is cached
    /// </summary>
    [Serializable]
    public class ProcessingProductList : Csla.ReadOnlyListBase<ProcessingProductList, ProcessingProductInfo>
    {
        public static ProcessingProductList GetProcessingProductListAll(DBSchema db)
        {
            return Csla.DataPortal.Fetch<ProcessingProductList>(
                new Criteria() { Database = db });
        }

        private ProcessingProductList()
        { /* require use of factory methods */ }

        /// <summary>
        /// The criteria ID of this object
        /// </summary>
        [Serializable]
        private class Criteria
        {
            public DBSchema Database { get; set; }
        }

        private void DataPortal_Fetch(Criteria crit)
        {
            // List-changed events are off while rows are added, so listeners get no per-item
            // notifications. They are switched back on at the end only when the load finishes,
            // because an exception leaves the method before that line.
            this.RaiseListChangedEvents = false;

            var connectionString = Global.GetConnectionString("DCS_TESTEntities");
            // Server, database name, user name and password fill the template's placeholders in
            // that order.
            string newConnectionString = string.Format(connectionString,
                crit.Database.Server, crit.Database.DBName, crit.Database.Username, crit.Database.Password);

            try
            {
                using (var ctx = Csla.Data.ObjectContextManager<MatrixController.DataAccess.DCS_TESTEntities>.GetManager(
                    newConnectionString, false))
                {
                    // Ordering runs before Take, so the query returns the 2000 rows with the
                    // latest ProductDate, newest first.
                    var processingProducts = from r in ctx.ObjectContext.ProcessingProducts.Select(r => r).OrderByDescending(i => i.ProductDate).Take(2000) select r;

                    foreach (var processingProduct in processingProducts)
                        this.Add(DataPortal.FetchChild<ProcessingProductInfo>(new object[] { processingProduct }));

                }
            }
            catch (Exception)
            {
                throw;
            }

            this.RaiseListChangedEvents = true;
        }

    }
}
