namespace MatrixController.DataAccess
{
    /// <summary>
    /// The configuration model (VBDCS_CONFIG) under the name that the BRALANIX importer and the log receiver use.
    /// </summary>
    public partial class BRALANIX_CONFIGEntities : VBDCS_CONFIGEntities
    {
        /// <summary>
        /// Adds nothing to the base context, so it still opens the VBDCS_CONFIGEntities container.
        /// </summary>
        public BRALANIX_CONFIGEntities(string connectionString)
            : base(connectionString)
        {
        }
    }
}
