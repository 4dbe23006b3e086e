/*
 * Marks one processing product for reprocessing in a database chosen at run time. ReprocessCommand
 * builds the command and runs it through the CSLA data portal. DataPortal_Execute loads the
 * product and reads the remarks of its newest audit entry. Through ResolveErrorID it then decides
 * which processed status to set and whether to change that audit's status.
 */
using System;
using System.Linq;
using Csla;
using Csla.Data;
using MatrixController.DataAccess;

namespace MatrixController.Library.VBMaster
{
    [Serializable()]
    public class ProcessingProductCommand : CommandBase<ProcessingProductCommand>
    {
        private int processProductId { get; set; }

        private DBSchema Database { get; set; }

        public static ProcessingProductCommand ReprocessCommand(DBSchema dbSchema, int procesingProductId)
        {
            return DataPortal.Execute<ProcessingProductCommand>(new ProcessingProductCommand(){ processProductId = procesingProductId, Database = dbSchema });
        }

        private ProcessingProductCommand()
        {

        }

        /// <summary>
        /// Takes the text before the first '-', removes "Error ID:", parses the rest and maps it: 3
        /// becomes 1, and any other n becomes n - 1. For example, "Error ID:5-timeout" gives 4.
        /// Remarks without the marker, null remarks, or text that fails to parse all return -1.
        /// </summary>
        private int ResolveErrorID(string remarks)
        {
            try
            {
                if (remarks.Contains("Error ID:"))
                {
                    var errorIdText = remarks.Split(new char[] { '-' })[0].Replace("Error ID:", "");
                    var errorId = int.Parse(errorIdText);
                    if (errorId == 3) errorId = errorId - 2;
                    else errorId = errorId - 1;
                    return errorId;
                }
            }
            catch (Exception)
            {
            }
            return -1;
        }

        protected override void DataPortal_Execute()
        {
            var connString = string.Format(Global.GetConnectionString("DCS_TESTEntities"), Database.Server, Database.DBName, Database.Username, Database.Password);
            try
            {
                using (var manager = ObjectContextManager<DataAccess.DCS_TESTEntities>.GetManager(connString))
                {
                    var Processingproduct = manager.ObjectContext.ProcessingProducts
                        .Where(r => r.ProcessingProductID == processProductId)
                        .SingleOrDefault();

                    if (Processingproduct != null)
                    {
                        // The newest audit, chosen by CrDate, alone decides the outcome.
                        var LatestProcessingProductAudit = Processingproduct.ProcessingProductsAudits
                                .OrderByDescending(item => item.CrDate)
                                .FirstOrDefault();
                        if (LatestProcessingProductAudit != null)
                        {
                            var Remarks = LatestProcessingProductAudit.Remarks;
                            var ReprocStatus = ResolveErrorID(Remarks);

                            // Only a positive result sets ProcessedStatus to 3 and writes the
                            // mapped value to the audit's Status. A result of 0 or -1 falls back
                            // to 1, as does a product with no audits.
                            if (ReprocStatus > 0)
                            {
                                Processingproduct.ProcessedStatus = 3;
                                LatestProcessingProductAudit.Status = ReprocStatus;
                            }
                            else
                            {
                                Processingproduct.ProcessedStatus = 1;
                            }
                        }
                        else
                        {
                            Processingproduct.ProcessedStatus = 1;
                        }
                    }

                    // Runs even when no product matches the id, in which case nothing has changed.
                    manager.ObjectContext.SaveChanges();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }

}
