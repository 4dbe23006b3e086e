using System;
using Csla;
using Csla.Data;
using MatrixController.DataAccess;

namespace MatrixController.Library.ExternalApplication
{
	/// <summary>
	/// ExternalApplicationInfo (read only object).
	/// </summary>
    [Serializable]
	public class ExternalApplicationInfo : ReadOnlyBase<ExternalApplicationInfo>
	{
		#region Business Properties
		private System.String _externalApplicationName;
		private System.String _externalApplicationDescription;
		private System.String _externalApplicationMachine;
		private System.String _externalApplicationVersion;
		private System.Boolean _externalApplicationRunning;

		/// <summary>
		/// Gets the External Application.
		/// </summary>
		/// <value>The External Application.</value>
		public System.String ExternalApplication_Name
		{
			get { return _externalApplicationName; }
            set { _externalApplicationName = value; }
		}

		/// <summary>
		/// Gets the Description.
		/// </summary>
		/// <value>The Description.</value>
		public System.String ExternalApplication_Description
		{
			get { return _externalApplicationDescription; }
            set { _externalApplicationDescription = value; }
		}

		/// <summary>
		/// Gets the Machine.
		/// </summary>
		/// <value>The Machine.</value>
		public System.String ExternalApplication_Machine
		{
            get { return _externalApplicationMachine; }
            set { _externalApplicationMachine = value; }
		}

		/// <summary>
        /// Gets the Version.
		/// </summary>
        /// <value>The Version.</value>
        public System.String ExternalApplication_Version
		{
			get { return _externalApplicationVersion; }
            set { _externalApplicationVersion = value; }
		}

        /// <summary>
        /// Gets the External Application Value.
        /// </summary>
        /// <value>The External Application Running Value.</value>
        public System.Boolean ExternalApplication_Running
        {
            get { return _externalApplicationRunning; }
            set { _externalApplicationRunning = value; }
        }
		#endregion

        #region Factory Methods
        /// <summary>
        /// Called by the CSLA data portal when a parent list loads its children; copies one
        /// data-access row into this object.
        /// </summary>
        private void Child_Fetch(global::MatrixController.DataAccess.ExternalApplication data)
        {
            ExternalApplication_Name = data.ExternalApp_Name;
            ExternalApplication_Description = data.ExternalApp_Description;
            ExternalApplication_Machine = data.ExternalApp_Machine;
            ExternalApplication_Version = data.ExternalApp_Version ?? "0.0.0.0";
            // A null running flag in the data reads as false, meaning not running.
            ExternalApplication_Running = data.ExternalApp_Running == null ? false : data.ExternalApp_Running.GetValueOrDefault();
        }
		#endregion
	}
}
