/*
 * Copies one ProcessingProduct entity into a read-only item whose date and status cannot be null.
 */
using System;

namespace MatrixController.Library.VBMaster
{
    [Serializable]
    public class ProcessingProductInfo : Csla.ReadOnlyBase<ProcessingProductInfo>
    {
        public int ProcessingProductID { get; set; }

        public string ProductName { get; set; }

        public DateTime ProductDate { get; set; }

        public int ProcessedStatus { get; set; }

        /// <summary>
        /// A null date becomes DateTime.MinValue and a null status becomes 0, so 0 cannot be told
        /// apart from a missing status.
        /// </summary>
        private void Child_Fetch(MatrixController.DataAccess.ProcessingProduct data)
        {
            ProcessingProductID = data.ProcessingProductID;
            ProductName = data.ProductName;
            ProductDate = data.ProductDate.GetValueOrDefault();
            ProcessedStatus = data.ProcessedStatus.GetValueOrDefault();
        }
    }
}
