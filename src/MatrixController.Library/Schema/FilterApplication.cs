namespace MatrixController.Library.Schema
{
    #region Using Clauses

    using System;
    using System.Collections.Generic;

    #endregion

    /// <summary>
    /// Filter Application screen schema class
    /// </summary>
    public class FilterApplication : ICloneable
    {
        /// <summary>
        /// Gets or sets the component_ ID.
        /// </summary>
        /// <value>
        /// The component_ ID.
        /// </value>
        public int Component_ID { get; set; }

        /// <summary>
        /// Gets or sets the name of the component_.
        /// </summary>
        /// <value>
        /// The name of the component_.
        /// </value>
        public string Component_Name { get; set; }

        /// <summary>
        /// Gets or sets the server_ ID.
        /// </summary>
        /// <value>
        /// The server_ ID.
        /// </value>
        public int Server_ID { get; set; }

        /// <summary>
        /// Gets or sets the name of the server.
        /// </summary>
        /// <value>
        /// The name of the server.
        /// </value>
        public string ServerName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [is_ checked].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is_ checked]; otherwise, <c>false</c>.
        /// </value>
        public bool Is_Checked { get; set; }

        /// <summary>
        /// Gets or sets the component class names.
        /// </summary>
        /// <value>
        /// The component class names.
        /// </value>
        public List<string> ComponentClassNames { get; set; }

        /// <summary>
        /// Clone object
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // Value copy. ComponentClassNames gets a new list, so adding to or removing from the
            // clone's list leaves the original untouched. The strings themselves are shared, and a
            // null list stays null.
            return new FilterApplication()
                       {
                           Component_ID = Component_ID,
                           Component_Name = Component_Name,
                           Server_ID = Server_ID,
                           ServerName = ServerName,
                           Is_Checked = Is_Checked,
                           ComponentClassNames = ComponentClassNames == null ? null : new List<string>(ComponentClassNames)
                       };
        }
    }
}
