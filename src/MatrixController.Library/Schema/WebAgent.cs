/*
 * Carries a web agent's URL together with the WCF communication state of its channel.
 */
using System;
using System.ServiceProcess;
using System.ServiceModel;

namespace MatrixController.Library.Schema
{
    [Serializable()]
    public class WebAgent
    {
        
        public string URL { get; set; }

        public CommunicationState CommunicationState { get; set; }
    }
}
