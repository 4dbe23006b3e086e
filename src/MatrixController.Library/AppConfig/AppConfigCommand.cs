namespace MatrixController.Library.AppConfig
{
    #region Using Clauses

    using System;
    using System.Linq;
    using System.ServiceModel;
    using System.ComponentModel.DataAnnotations;
    using Csla;
    using Csla.Data;
    using MatrixController.DataAccess;

    #endregion

    /// <summary>
    /// AppConfigCommand (command object).<br/>
    /// This is a generated <see cref="AppConfigCommand"/> business object.
    /// </summary>
    /// <remarks>
    /// This class contains the base definition of the AppConfig business object.
    /// </remarks>
    [Serializable]
    public class AppConfigCommand : CommandBase<AppConfigCommand>
    {
        #region Properties

        public int Id { get; set; }
        public string Key { get; set; }

        public string Value { get; set; }

        private string connectionString { get; set; }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Factory method. Loads a <see cref="AppConfigCommand"/> object.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="key">The key.</param>
        /// <returns>A reference to the fetched <see cref="AppConfigCommand"/> object.</returns>
        public static AppConfigCommand GetConfigCommand(string connectionString, string key)
        {
            // The explicit connection string travels with the object through the data portal and,
            // when not empty, replaces the global default in DataPortal_Execute.
            return DataPortal.Execute<AppConfigCommand>(new AppConfigCommand { Key = key, connectionString = connectionString });
        }

        public static AppConfigCommand GetConfigCommand(string key)
        {
            return DataPortal.Execute<AppConfigCommand>(new AppConfigCommand { Key = key});
        }

        public static AppConfigCommand SaveConfigCommand(AppConfigCommand obj)
        {
            return DataPortal.Execute<AppConfigCommand>(obj);
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="AppConfigCommand"/> class.
        /// </summary>
        /// <remarks> Do not use to create a Csla object. Use factory methods instead.</remarks>
        private AppConfigCommand()
        {
            // Id starts at -1 so that Execute takes the load-by-key branch. Only a positive Id,
            // set by an earlier load or by the caller, makes Execute save.
            Id = -1;
        }

        #endregion

        #region Data Access

        /// <summary>
        /// Saves the value when an id is set, otherwise loads the entry by key.
        /// </summary>
        protected override void DataPortal_Execute()
        {
            var baseconfigString = MatrixController.Library.Global.GETCONNECTION_STRING;

            if (!string.IsNullOrEmpty(connectionString))
                baseconfigString = connectionString;

            using (var ctx = ObjectContextManager<VBDCS_CONFIGEntities>.GetManager(baseconfigString, false))
            {
                if (Id > 0)
                {
                    // SingleOrDefault gives null when no row has this Id and throws when more than
                    // one does.
                    var config = ctx.ObjectContext.AppConfigs.Where(r => r.AppConfig_Id == Id).SingleOrDefault();
                    // Surrounding whitespace is removed before saving. Null and empty values are
                    // stored as they are.
                    config.AppConfig_Value = string.IsNullOrEmpty(Value) ? Value : Value.Trim();
                    ctx.ObjectContext.SaveChanges();
                }
                else
                {
                    var config = ctx.ObjectContext.AppConfigs.Where(r => r.AppConfig_Key == Key).SingleOrDefault();
                    // When no row matches the key, the object comes back unchanged, with Id still
                    // -1.
                    if (config != null)
                    {
                        Id = config.AppConfig_Id;
                        Key = config.AppConfig_Key;
                        Value = string.IsNullOrEmpty(config.AppConfig_Value) ? config.AppConfig_Value : config.AppConfig_Value.Trim();
                    }
                }
            }
        }

        #endregion
    }
}
