/*
 * Declares a WCF duplex contract: clients push raw messages through one-way Receive, and the
 * service pushes messages back through the callback's one-way Send. Action "*" routes every
 * message action to these single operations.
 */
using VelreRa.AESHelper;
using VelreRa.Avaya;
using log4net;
using System;
using System.Configuration.Install;

namespace VelreRa
{
    [System.ServiceModel.ServiceContract(CallbackContract = typeof(IWebSocketServiceCallback))]
    public interface IWebSocketService
    {
        [System.ServiceModel.OperationContract(IsOneWay = true, Action = "*")]
        void Receive(System.ServiceModel.Channels.Message message);
    }

    [System.ServiceModel.ServiceContract]
    public interface IWebSocketServiceCallback
    {
        [System.ServiceModel.OperationContract(IsOneWay = true, Action = "*")]
        void Send(System.ServiceModel.Channels.Message message);
    }
}
