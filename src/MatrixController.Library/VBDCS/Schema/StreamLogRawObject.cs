/*
 * Plain data holder for one raw stream-log row, with string identifiers and marks, integer offset
 * and processed values, a product date, a format key and an error message; it has no behaviour.
 */
using System;

namespace MatrixController.Library.VBDCS.Schema
{
    public class StreamLogRawObject
    {
        public int StreamLogRawID { get; set; }
        public string ID { get; set; }
        public string ISCI { get; set; }
        public string USERNAME { get; set; }
        public string LOCATION { get; set; }
        public string MARKIN { get; set; }
        public string MARKOUT { get; set; }
        public int OFFSET { get; set; }
        public int PROCESSED { get; set; }
        public DateTime PRODUCTDATE { get; set; }
        public long FormatIDKey { get; set; }
        public string ErrorMessage { get; set; }
    }
}
