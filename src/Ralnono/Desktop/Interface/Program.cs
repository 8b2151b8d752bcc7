/*
 * Declares wrapped message contracts for the quantity, version and identifier operations, plus a
 * data contract for biometric identifier requests, and runs a Windows service around a
 * DesktopService. OnStart starts that service before exposing its instance through WCF. OnStop
 * closes the host before stopping it, so requests only reach a started service.
 */
using System;
using System.Configuration.Install;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceProcess;
using Ralnono.Desktop.Application;
using Ralnono.Desktop.Service;

namespace Ralnono.Desktop.Interface
{
    /// <summary>
    /// With no body members, this request is sent as an empty wrapper element named after the
    /// operation.
    /// </summary>
    [MessageContract(WrapperName = "GetQuantity", IsWrapped = true)]
    public class GetQuantityRequest
    {
    }

    [MessageContract(WrapperName = "GetQuantityResponse", IsWrapped = true)]
    public class GetQuantityResponse
    {
        [MessageBodyMember]
        public uint Quantity;
    }

    [MessageContract(WrapperName = "GetVersion", IsWrapped = true)]
    public class GetVersionRequest
    {
    }

    [MessageContract(WrapperName = "GetVersionResponse", IsWrapped = true)]
    public class GetVersionResponse
    {
        [MessageBodyMember]
        public string Model;
        [MessageBodyMember]
        public string Serial;
        [MessageBodyMember]
        public string Version;
    }

    [MessageContract(WrapperName = "GetIdentifiers", IsWrapped = true)]
    public class GetIdentifiersRequest
    {
        [MessageBodyMember]
        public string OutputAs;
    }

    [MessageContract(WrapperName = "GetIdentifiersResponse", IsWrapped = true)]
    public class GetIdentifiersResponse
    {
        [MessageBodyMember]
        public string[] Identifiers;
    }

    /// <summary>
    /// This is a data contract, not a message contract, so DataContractSerializer writes it as one
    /// object instead of as wrapped body members.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public class GetBiometricIdentifiersRequest
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public string OutputAs;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string BiometricType;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string[] BiometricTypes;
        [System.Runtime.Serialization.DataMemberAttribute]
        public bool BiometricIdentificationMode;

    }

    /// <summary>
    /// The Windows service: one host for the service class, with a json and a soap endpoint under
    /// the base address of Settings.
    /// </summary>
    public class Program : ServiceBase
    {
        /// <summary>
        /// Both fields are set in OnStart, and OnStop depends on OnStart having set them.
        /// </summary>
        DesktopService service;
        ServiceHost host;

        public Program()
        {
            ServiceName = "Ralnono.Desktop";
        }

        static void Main()
        {
            ServiceBase.Run(new Program());
        }

        protected override void OnStart(string[] args)
        {
            service = new DesktopService();
            service.Start();
            // Passing an instance makes WCF serve every request from this one object instead of
            // creating new ones. The relative addresses "json" and "soap" below resolve against
            // this base address.
            host = new ServiceHost(service, new Uri(Settings.Instance.BaseAddress));
            host.AddServiceEndpoint(typeof(IJson), new WebHttpBinding(), "json").Behaviors.Add(new JsonBehavior());
            host.AddServiceEndpoint(typeof(ISoap), new BasicHttpBinding(), "soap");
            host.Open();
        }

        protected override void OnStop()
        {
            // Closing the host first stops new requests before the service they depend on is
            // stopped.
            host.Close();
            service.Stop();
            Console.WriteLine("Ralnono.Desktop stopped");
        }
    }
}
