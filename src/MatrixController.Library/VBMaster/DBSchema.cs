/*
 * Holds the server, database, user and password of a database and renders them as either of two
 * SQL Server connection strings or as a short display label.
 */
namespace MatrixController.Library.VBMaster
{
    #region Using Clauses

    using System;

    #endregion

    /// <summary>
    /// The VB_Master database info
    /// </summary>
    [Serializable]
    public class DBSchema
    {
        #region Properties

        public string Server { get; set; }

        public string DBName { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        #endregion

        #region Methods

        public string DBMLConnectionString()
        {
            // Uses the Data Source and Initial Catalog keys plus Persist Security Info=True,
            // inserting the four values as given.
            return string.Format("Data Source={0};Initial Catalog={1};Persist Security Info=True;User ID={2};Password={3}",
                       Server,
                       DBName,
                       Username,
                       Password);
        }

        /// <summary>
        /// Return the connection string
        /// </summary>
        /// <returns></returns>
        public string GetConnectionString()
        {
            // Uses the same four values with User ID, Password, Server and Database keys and
            // without Persist Security Info.
            return string.Format("User ID={0};Password={1};Server={2};Database={3}",
                                     Username,
                                     Password,
                                     Server,
                                     DBName);
        }

        public override string ToString()
        {
            // For Server "srv1" and DBName "db1" this gives "srv1 | db1"; the user name and
            // password are left out.
            return string.Format("{0} | {1}", Server, DBName);
        }

        #endregion
    }
}
