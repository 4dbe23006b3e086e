/*
 * Holds the result of a validation: a validity flag, a DateTime, and an error message, with no
 * logic of its own.
 */
using System;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.Windows.Forms;
using Csla;
using Csla.Data;
using MatrixController;

namespace MatrixController.Library.Schema
{
    public class ProductValidation
    {
        public Boolean Valid { get; set; }
        public DateTime Validity { get; set; }
        public string ErrorMessage { get; set; }

    }

}
