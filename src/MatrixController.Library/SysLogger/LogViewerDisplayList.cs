namespace MatrixController.Library.SysLogger
{
    #region Using Clauses

    using System;
    using System.Linq;
    using Csla;
    using System.ComponentModel.DataAnnotations;

    #endregion

    /// <summary>
    /// LogViewerDisplayList (read only list).<br/>
    /// This is a generated <see cref="LogViewerDisplayList"/> business object.
    /// </summary>
    [Serializable]
    public class LogViewerDisplayList : ReadOnlyListBase<LogViewerDisplayList, LogViewerDisplayInfo>
    {

        #region Factory Methods

        /// <summary>
        /// Factory method. Loads a <see cref="LogViewerDisplayList"/> collection.
        /// </summary>
        /// <returns>A reference to the fetched <see cref="LogViewerDisplayList"/> collection.</returns>
        public static LogViewerDisplayList GetLogViewerDisplayListAll(int componentID)
        {
            // The component ID is the only filter passed to spMessageLogger.
            return DataPortal.Fetch<LogViewerDisplayList>(new Criteria { ComponentID = componentID });
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="LogViewerDisplayList"/> class.
        /// </summary>
        /// <remarks> Do not use to create a Csla object. Use factory methods instead.</remarks>
        private LogViewerDisplayList()
        { }

        #endregion

        #region Data Access

        /// <summary>
        /// Called by Csla when fetching a <see cref="LogViewerDisplayList"/> collection object.
        /// </summary>
        /// <param name="crit">The fetch criteria.</param>
        private void DataPortal_Fetch(Criteria crit)
        {
            // Change notifications are turned off while rows are added, so bound controls don't
            // refresh once per row.
            RaiseListChangedEvents = false;
            using (var ctx = Csla.Data.ObjectContextManager<DataAccess.VBDCS_CONFIGEntities>.GetManager(MatrixController.Library.Global.GETCONNECTION_STRING, false))
            {
                // ToList runs the stored procedure and reads every row while the context is still
                // open.
                var list = ctx.ObjectContext.spMessageLogger(crit.ComponentID).ToList();
                foreach (var item in list)
                    Add(DataPortal.FetchChild<LogViewerDisplayInfo>(item));
            }
            // Notifications are turned back on only after the whole result set has been added.
            RaiseListChangedEvents = true;
        }

        #endregion

        /// <summary>
        /// Criteria is serializable because DataPortal may pass it to a remote data portal server.
        /// </summary>
        [Serializable]
        private class Criteria
        {
            public int ComponentID { get; set; }
        }
    }
}
