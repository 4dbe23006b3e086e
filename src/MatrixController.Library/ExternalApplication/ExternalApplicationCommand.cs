/*
 * Clears the running flag and the version on every external application row in the configuration
 * database in a single command. The static ExternalApplicationStop creates the command and hands
 * it to the CSLA data portal, which calls DataPortal_Execute. The id, machine, user and IsRunning
 * properties are never set or read by this code.
 */
namespace MatrixController.Library.ExternalApplication
{
    using MatrixController.DataAccess;
    using System;
    using System.Linq;

    [Serializable]
    public class ExternalApplicationCommand : Csla.CommandBase<ExternalApplicationCommand>
    {
        private int ExternalApp_Id { get; set; }

        public string ExternalApp_Machine { get; set; }

        public string ExternalApp_Username { get; set; }

        public bool IsRunning { get; set; }

        public static void ExternalApplicationStop()
        {
            ExternalApplicationCommand cmd = new ExternalApplicationCommand();
            Csla.DataPortal.Execute(cmd);

        }

        private ExternalApplicationCommand()
        { /* require use of factory method */ }

        protected override void DataPortal_Execute()
        {

            using (var ctx = Csla.Data.ObjectContextManager<MatrixController.DataAccess.BRALANIX_CONFIGEntities>.GetManager(
                Global.GETCONNECTION_STRING, false))
            {
                var externalApplication = from r in ctx.ObjectContext.ExternalApplications select r;
                foreach (var item in externalApplication)
                {
                    item.ExternalApp_Running = null;
                    item.ExternalApp_Version = null;
                }
                // Changes are only tracked inside the loop; one SaveChanges call writes all rows
                // at the end.
                ctx.ObjectContext.SaveChanges();
            }
        }
    }
}
