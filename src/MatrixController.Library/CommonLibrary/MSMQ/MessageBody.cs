/*
 * Wraps one settable string in a serializable class so it can be passed around as a single object.
 */
using System;
using System.Data.SqlClient;
using Csla;
using Csla.Data;
using MatrixController;

namespace MatrixController.Library.CommonLibrary.MSMQ
{
    #region The Message Body
    [Serializable()]
    public class MessageBody
    {
        /// <summary>
        /// The message body.
        /// </summary>
        public string Body { get; set; }
    }
    #endregion
}
