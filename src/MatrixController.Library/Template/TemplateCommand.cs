/*
 * Finds the template whose server name matches a given name and returns the viewable keys
 * extracted from its content. GetViewableKeysCommand runs the command through the data portal and
 * reads the ViewableKeys property that DataPortal_Execute filled in.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

using Csla;
using Csla.Data;

using MatrixController.DataAccess;

namespace MatrixController.Library.Template
{
	[Serializable]
	public class TemplateCommand : CommandBase<TemplateCommand>
	{
		#region Business Methods

		string _serverName;
		List<string> _viewableKeys;

		private string ServerName
		{
			get { return _serverName; }
			set { _serverName = value; }
		}

		private List<string> ViewableKeys
		{
			get { return _viewableKeys; }
			set { _viewableKeys = value; }
		}
		#endregion

		#region Factory Methods

		public static List<string> GetViewableKeysCommand(string serverName)
		{
			return DataPortal.Execute(
				new TemplateCommand
				{
					ServerName = serverName
				}).ViewableKeys;
		}


		private TemplateCommand()
		{ /* require use of factory methods */ }
		#endregion

		#region Data Access

		/// <summary>
		/// Called when the [static Execute command] is called by a client program.  The Execute method calls DataPortal_Execute.
		/// </summary>
		protected override void DataPortal_Execute()
		{
			using (var ctx = ObjectContextManager<VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
			{
				List<string> viewableKeys = new List<string>();

				// Both sides are trimmed and lowercased, so " Srv1 " matches "srv1".
				// SingleOrDefault yields null when nothing matches and throws if two templates
				// match.
				var template = (from r in ctx.ObjectContext.Templates where r.Template_ServerName.Trim().ToLower() == this.ServerName.ToLower().Trim() select r).SingleOrDefault();
				
				// When no template is found the result is an empty list rather than null.
				if (template !=null)
					viewableKeys = Global.GetViewableKeys(template.Template_Content);
                
				ViewableKeys = viewableKeys;
			}
		}
		#endregion
		
	}
}
