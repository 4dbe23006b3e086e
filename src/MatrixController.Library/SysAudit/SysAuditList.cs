/*
 * Loads a read-only CSLA list of the 50 most recent live system audit entries through the data
 * portal. GetSysAuditListAll sends an empty Criteria to DataPortal.Fetch, which runs
 * DataPortal_Fetch to query the config database and turn each row into a SysAuditInfo child.
 */
using System;
using System.Linq;

using MatrixController.Library;
using MatrixController.Library.CommonLibrary;
using Csla;
using Csla.Data;

namespace MatrixController.Library.SysAudit
{
    [Serializable]
    public class SysAuditList : ReadOnlyListBase<SysAuditList, SysAuditInfo>
    {
        #region Criteria
        /// <summary>
        /// Carries no filter; its type only routes the fetch to DataPortal_Fetch, and it must stay
        /// serializable to cross the data portal.
        /// </summary>
        [Serializable()]
        private class Criteria
        {
            public Criteria() // No Criteria
            {

            }
        }
        #endregion

        #region Factory Methods

        public static SysAuditList GetSysAuditListAll()
        {
            return DataPortal.Fetch<SysAuditList>(new Criteria());
        }       
        #endregion

        private SysAuditList() { }
        
        #region DataPortal

        private void DataPortal_Fetch(Criteria crit)
        {
            // List-changed notifications stay off while rows are added one by one and are turned
            // back on at the end.
            this.RaiseListChangedEvents = false;

            using (var ctx = ObjectContextManager<MatrixController.DataAccess.BRALANIX_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
            {
                // Rows whose deleted flag is false or null count as live. Ordering by Id
                // descending before Take(50) keeps the newest 50.
                var Query = (from q in ctx.ObjectContext.SysAudits
                             where q.SysAudit_IsDeleted == false || q.SysAudit_IsDeleted == null
                             orderby q.SysAudit_Id descending                                                                    
                             select q).Take(50).ToList();

                if (Query != null)
                {
                    foreach (var data in Query)
                    {
                        this.Add(DataPortal.FetchChild<SysAuditInfo>(data));
                    }
                }
            }

            RaiseListChangedEvents = true;
        }
        #endregion
    }
}
