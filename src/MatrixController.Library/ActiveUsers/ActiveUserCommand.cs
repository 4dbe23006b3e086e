using System;
using Csla;
using Csla.Data;
using MatrixController.DataAccess;
using System.Linq;

namespace MatrixController.Library.ActiveUsers
{
    /// <summary>
    /// ActiveUserCommand (command object).<br/>
    /// Logs an active user in or out.
    /// </summary>
    [Serializable]
    public class ActiveUserCommand : CommandBase<ActiveUserCommand>
    {
        #region Business Properties

        private int _id;
        private System.String _userName;
        private System.String _machineName;
        private FactoryMethod _factoryMethodType;

        /// <summary> 
        /// Id.
        /// </summary> 
        /// <value> 
        /// The id field of a active user.
        /// </value>
        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary> 
        /// UserName.
        /// </summary> 
        /// <value> 
        /// The Name field of a active user.
        /// </value>
        public System.String UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        /// <summary> 
        /// MachineName.
        /// </summary> 
        /// <value> 
        /// The Machine Name field of a active user.
        /// </value>
        public System.String MachineName
        {
            get { return _machineName; }
            set { _machineName = value; }
        }

        /// <summary> 
        /// FactoryMethodType.
        /// </summary> 
        /// <value> 
        /// Value taken from FactoryMethod enum .
        /// </value>
        public FactoryMethod FactoryMethodType
        {
            get { return _factoryMethodType; }
            set { _factoryMethodType = value; }
        }
        #endregion
        #region Factory Methods

        /// <summary>
        /// The enum type for different 'Factory Methods' that will be used to create an object command.
        /// </summary>
        [Serializable]
        public enum FactoryMethod
        {
            CommandLogin,
            CommandLogOut
        }

        /// <summary>
        /// Factory method for command login.
        /// </summary>
        public static ActiveUserCommand CommandLogin(string userName, string machineName)
        {
            // DataPortal.Execute runs DataPortal_Execute and returns the executed command. That
            // may be a different instance when the portal is remote, so read Id from the returned
            // object.
            return DataPortal.Execute<ActiveUserCommand>(new ActiveUserCommand
            {
                UserName = userName, MachineName = machineName,
                FactoryMethodType = FactoryMethod.CommandLogin
            });
        }

        /// <summary>
        /// Factory method for command logout.
        /// </summary>
        public static ActiveUserCommand CommandLogOut(int id)
        {
            return DataPortal.Execute<ActiveUserCommand>(new ActiveUserCommand
            {
                Id = id,
                FactoryMethodType = FactoryMethod.CommandLogOut
            });
        }
        #endregion
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ActiveUserCommand"/> class.
        /// </summary>
        /// <remarks> Do not use to create a Csla object. Use factory methods instead.</remarks>
        private ActiveUserCommand()
        { /* Require use of factory methods */ }
        #endregion
        #region Data Access

        /// <summary>
        /// Executes the command through the data portal.
        /// </summary>
        protected override void DataPortal_Execute()
        {
            // false means the first argument is the connection string itself, not a configuration
            // name. Nested calls with the same string share one context, which is disposed when
            // the outermost manager is.
            using (var ctx = ObjectContextManager<VBDCS_CONFIGEntities>.GetManager(Library.Global.GETCONNECTION_STRING, false))
            {
                // Only the two factory methods set this; any other value leaves the database
                // untouched.
                switch (FactoryMethodType)
                {
                    case FactoryMethod.CommandLogin:
                        // User names match case-insensitively because both sides are lowered,
                        // while the machine name is compared as the database collation dictates.
                        // Only rows not marked deleted count.
                        var result =
                            ctx.ObjectContext.ActiveUsers.Where(r => 
                                r.ActiveUser_Name.ToLower() == UserName.ToLower() &&
                                r.ActiveUser_MachineName == MachineName && 
                                r.ActiveUser_IsDeleted == false).FirstOrDefault();
                        // With no open row for this user on this machine, insert one. Otherwise
                        // the existing row is reused, so logging in twice yields the same Id.
                        if (result == null)
                        {
                            var activeUser = new global::MatrixController.DataAccess.ActiveUser
                            {
                                ActiveUser_Name = UserName,
                                ActiveUser_MachineName = MachineName,
                                ActiveUser_IsDeleted = false
                            };
                            ctx.ObjectContext.ActiveUsers.AddObject(activeUser);
                            ctx.ObjectContext.SaveChanges();
                            // Read only after SaveChanges, so Id holds the key of the saved row.
                            Id = activeUser.ActiveUser_Id;
                        }
                        else
                        {
                            Id = result.ActiveUser_Id;
                        }

                        break;
                    case FactoryMethod.CommandLogOut:
                        // Logout marks the row deleted instead of removing it, so the next login
                        // with the same name and machine creates a new row. An unknown id changes
                        // nothing and raises no error.
                        var userToLogOut = ctx.ObjectContext.ActiveUsers.Where(r => r.ActiveUser_Id == Id).FirstOrDefault();
                        if (userToLogOut != null)
                        {
                            userToLogOut.ActiveUser_IsDeleted = true;
                            ctx.ObjectContext.SaveChanges();
                        }
                        break;
                }
            }
        }
        #endregion
    }
}
