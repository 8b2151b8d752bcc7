/*
 * Declares the SOAP-style WCF contract for the desktop service. It has the same 27
 * request/response operations as IJson, in the same order and with identical signatures, but with
 * no WebInvoke routing and no OPTIONS handler. Message format and addressing are left to the
 * binding of the endpoint. Each call still takes exactly one request object and returns one
 * response object.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using Ralnono.Desktop.Service;
using Ralnono.Desktop.Models;

namespace Ralnono.Desktop.Interface
{
    /// <summary>
    /// The default contract name and namespace apply here as well, so clients generated from this
    /// contract see it as ISoap.
    /// </summary>
    [ServiceContract]
    public interface ISoap
    {
        /// <summary>
        /// A plain OperationContract gives each operation a default SOAP action built from the
        /// contract namespace, the interface name and the method name. Renaming a method therefore
        /// changes the action that existing clients send.
        /// </summary>
        [OperationContract]
        EraseMifareIDResponse EraseMifareID(EraseMifareIDRequest request);

        [OperationContract]
        GetIdentifierInfoResponse GetIdentifierInfo(GetIdentifierInfoRequest request);

        [OperationContract]
        GetEmailServerResponse GetEmailServer(GetEmailServerRequest request);

        [OperationContract]
        GetBiometricIdentifiersResponse GetBiometricIdentifiers(GetBiometricIdentifiersRequest request);

        [OperationContract]
        GetCapabilitiesResponse GetCapabilities(GetCapabilitiesRequest request);

        [OperationContract]
        GetOutputInterfaceResponse GetOutputInterface(GetOutputInterfaceRequest request);

        [OperationContract]
        GetFacilityCodeResponse GetFacilityCode(GetFacilityCodeRequest request);

        [OperationContract]
        GetIndicationResponse GetIndication(GetIndicationRequest request);

        [OperationContract]
        GetBleEncryptionResponse GetBleEncryption(GetBleEncryptionRequest request);

        [OperationContract]
        SecureMifarePlusIDsResponse SecureMifarePlusIDs(SecureMifarePlusIDsRequest request);

        [OperationContract]
        SetEmailServerResponse SetEmailServer(SetEmailServerRequest request);

        [OperationContract]
        GetEncryptedMifareIDResponse GetEncryptedMifareID(GetEncryptedMifareIDRequest request);

        [OperationContract]
        AuthorizationResponse Authorization(AuthorizationRequest request);

        /// <summary>
        /// The request travels inside the SOAP body as a single parameter, so its size is bounded
        /// by the message size quotas of the binding.
        /// </summary>
        [OperationContract]
        UploadFirmwareResponse UploadFirmware(UploadFirmwareRequest request);

        [OperationContract]
        SetIndicationResponse SetIndication(SetIndicationRequest request);

        [OperationContract]
        SetFacilityCodeResponse SetFacilityCode(SetFacilityCodeRequest request);

        [OperationContract]
        SetOutputInterfaceResponse SetOutputInterface(SetOutputInterfaceRequest request);

        [OperationContract]
        SetBleEncryptionResponse SetBleEncryption(SetBleEncryptionRequest request);

        [OperationContract]
        SetReaderTypeResponse SetReaderType(SetReaderTypeRequest request);

        [OperationContract]
        SecureMifareIDsResponse SecureMifareIDs(SecureMifareIDsRequest request);

        [OperationContract]
        SecureMobileIDsResponse SecureMobileIDs(SecureMobileIDsRequest request);

        [OperationContract]
        IssueRemoteIdentifierResponse IssueRemoteIdentifier(IssueRemoteIdentifierRequest request);

        [OperationContract]
        GetReaderTypeResponse GetReaderType(GetReaderTypeRequest request);

        [OperationContract]
        IsEncryptedResponse IsEncrypted(IsEncryptedRequest request);

        [OperationContract]
        GetQuantityResponse GetQuantity(GetQuantityRequest request);

        [OperationContract]
        GetVersionResponse GetVersion(GetVersionRequest request);

        /// <summary>
        /// This is the last operation. Nothing here matches IJson's GetOptions, since SOAP calls
        /// are not routed by HTTP method.
        /// </summary>
        [OperationContract]
        GetIdentifiersResponse GetIdentifiers(GetIdentifiersRequest request);
    }
}
