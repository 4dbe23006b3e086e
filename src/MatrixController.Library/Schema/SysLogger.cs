/*
 * Holds one log record as eight plain get/set properties over private fields, with no validation
 * or logic; being [Serializable], its instances can be serialized wherever that is needed.
 */
using System;
using Csla;
using Csla.Data;

namespace MatrixController.Library.Schema
{
    [Serializable]
    public class SysLogger
    {
        private int _id;
        private String _error_Type;
        private String _server_Name;
        private String _application;
        private String _message;
        /// <summary>
        /// Stays DateTime.MinValue until set, since a struct field defaults to zero.
        /// </summary>
        private DateTime _crdate;
        /// <summary>
        /// Both id fields default to 0 when never assigned, so a 0 here cannot be told apart from
        /// an unset value.
        /// </summary>
        private int _source_Id;
        private int _dbserver_Id;

        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string ErrorType
        {
            get { return _error_Type; }
            set { _error_Type = value; }
        }

        public string ServerName
        {
            get { return _server_Name; }
            set { _server_Name = value; }
        }

        public string Application
        {
            get { return _application; }
            set { _application = value; }
        }

        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        public DateTime CrDate
        {
            get { return _crdate; }
            set { _crdate = value; }
        }

        public int Source_Id
        {
            get { return _source_Id; }
            set { _source_Id = value; }
        }

        public int DBServer_Id
        {
            get { return _dbserver_Id; }
            set { _dbserver_Id = value; }
        }

    }
}
