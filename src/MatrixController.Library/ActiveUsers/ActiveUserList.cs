/*
 * Builds an in-memory list of the active users not marked deleted, sorted by machine name, with
 * each row wrapped through ActiveUserInfo.GetActiveUserInfo. The factory calls DataPortal_Fetch
 * directly, so loading runs in-process on the connection from Global.GETCONNECTION_STRING.
 */
namespace MatrixController.Library.ActiveUsers
{
    using System.Data;
    using System.Linq;
    using System.Collections.Generic;

    using Csla;
    using Csla.Data;
    using System.Data.SqlClient;

    public class ActiveUserList : List<ActiveUserInfo>
    {
        public static ActiveUserList GetActiveUserListAll()
        {
            var child = new ActiveUserList();
            child.DataPortal_Fetch(new Criteria());
            return child;
        }
        #region Data Access
        private void DataPortal_Fetch(Criteria criteria)
        {
            using (var ctx = ObjectContextManager<DataAccess.VBDCS_CONFIGEntities>.GetManager(MatrixController.Library.Global.GETCONNECTION_STRING, false))
            {
                var list = ctx.ObjectContext.ActiveUsers.Where(r => r.ActiveUser_IsDeleted == false).OrderBy(r => r.ActiveUser_MachineName);
                foreach (var item in list)
                {
                    Add(ActiveUserInfo.GetActiveUserInfo(item));
                }
            }
        }
        #endregion

        /// <summary>
        /// Carries no data; it exists only to fill the fetch method's parameter.
        /// </summary>
        private class Criteria
        {
        }
    }
}
