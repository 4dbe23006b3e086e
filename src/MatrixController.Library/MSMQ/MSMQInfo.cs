/*
 * Plain holder for one message queue's display data: name, label, message count text and a
 * selection flag.
 */
using Csla;
using Csla.Data;
 
namespace MatrixController.Library.MSMQ
{
    public class MSMQInfo
    {
        public bool IsSelected { get; set; }
        public string Name { get; internal set; }
        public string Label { get; internal set; }
        public string Number_of_Messages { get; internal set; }              
    }
}
