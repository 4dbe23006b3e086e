/*
 * Copies one ActiveUser data-access row into a serializable object that holds its id, name and
 * machine name. The static factory creates an empty instance and fills it through the private
 * Child_Fetch, so callers never copy the three fields from the row themselves.
 */
namespace MatrixController.Library.ActiveUsers
{
    using System;

    /// <summary>
    /// Does not inherit from anything. Is a very lazy child object.
    /// cached database
    /// </summary>
    [Serializable]
    public class ActiveUserInfo
    {
        public int ActiveUser_Id { get; set; }

        public string ActiveUser_Name { get; set; }

        public string ActiveUser_MachineName { get; set; }

        public static ActiveUserInfo GetActiveUserInfo(MatrixController.DataAccess.ActiveUser data)
        {
            ActiveUserInfo member = new ActiveUserInfo();
            member.Child_Fetch(data);
            return member;
        }

        #region list method
        /// <summary>
        /// Reads the three fields straight from the row, so a null row throws
        /// NullReferenceException here.
        /// </summary>
        private void Child_Fetch(MatrixController.DataAccess.ActiveUser data)
        {
            this.ActiveUser_Id = data.ActiveUser_Id;
            this.ActiveUser_Name = data.ActiveUser_Name;
            this.ActiveUser_MachineName = data.ActiveUser_MachineName;
        }
        #endregion
    }
}
