/*
 * Declares the HTTP/JSON side of the desktop service as a WCF contract. Each operation is a POST
 * to a fixed path equal to its method name. It takes one request object read from the JSON body
 * and returns one response object written back as JSON. The operations match those in ISoap with
 * identical signatures, so one class can implement both contracts. One extra OPTIONS operation
 * answers any path without a body.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using Ralnono.Desktop.Service;
using Ralnono.Desktop.Models;

namespace Ralnono.Desktop.Interface
{
    /// <summary>
    /// ServiceContract sets no Name or Namespace, so WCF uses the interface name and its default
    /// namespace in metadata.
    /// </summary>
    [ServiceContract]
    public interface IJson
    {
        /// <summary>
        /// WebInvoke binds this operation to POST on the relative path EraseMifareID. Bare body
        /// style means the JSON body is the request object itself, not wrapped in an element named
        /// after the parameter, and the response is written unwrapped the same way. Bare allows
        /// only one body parameter, so adding a second parameter here would make the host fail when
        /// it opens.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "EraseMifareID",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        EraseMifareIDResponse EraseMifareID(EraseMifareIDRequest request);

        /// <summary>
        /// The UriTemplate string, not the C# method name, fixes the URL. The two are kept equal
        /// here, so renaming only the method leaves the path that clients call unchanged.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetIdentifierInfo",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        GetIdentifierInfoResponse GetIdentifierInfo(GetIdentifierInfoRequest request);

        /// <summary>
        /// GetEmailServer and SetEmailServer are separate routes. Even the Get-named operations
        /// here use POST, so clients must send a JSON body rather than query-string parameters.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetEmailServer",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        GetEmailServerResponse GetEmailServer(GetEmailServerRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetBiometricIdentifiers",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        GetBiometricIdentifiersResponse GetBiometricIdentifiers(GetBiometricIdentifiersRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetCapabilities",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        GetCapabilitiesResponse GetCapabilities(GetCapabilitiesRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetOutputInterface",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        GetOutputInterfaceResponse GetOutputInterface(GetOutputInterfaceRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetFacilityCode",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        GetFacilityCodeResponse GetFacilityCode(GetFacilityCodeRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetIndication",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        GetIndicationResponse GetIndication(GetIndicationRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetBleEncryption",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        GetBleEncryptionResponse GetBleEncryption(GetBleEncryptionRequest request);

        /// <summary>
        /// SecureMifarePlusIDs, SecureMifareIDs and SecureMobileIDs are three distinct routes, each
        /// with its own request and response types. They share only the POST/JSON settings.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SecureMifarePlusIDs",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        SecureMifarePlusIDsResponse SecureMifarePlusIDs(SecureMifarePlusIDsRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SetEmailServer",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        SetEmailServerResponse SetEmailServer(SetEmailServerRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetEncryptedMifareID",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        GetEncryptedMifareIDResponse GetEncryptedMifareID(GetEncryptedMifareIDRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "Authorization",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        AuthorizationResponse Authorization(AuthorizationRequest request);

        /// <summary>
        /// With a Bare JSON body, whatever this request carries is deserialized into
        /// UploadFirmwareRequest. No Stream parameter is declared, so the payload is bound as JSON,
        /// not as raw bytes.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "UploadFirmware",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        UploadFirmwareResponse UploadFirmware(UploadFirmwareRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SetIndication",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        SetIndicationResponse SetIndication(SetIndicationRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SetFacilityCode",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        SetFacilityCodeResponse SetFacilityCode(SetFacilityCodeRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SetOutputInterface",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        SetOutputInterfaceResponse SetOutputInterface(SetOutputInterfaceRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SetBleEncryption",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        SetBleEncryptionResponse SetBleEncryption(SetBleEncryptionRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SetReaderType",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        SetReaderTypeResponse SetReaderType(SetReaderTypeRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SecureMifareIDs",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        SecureMifareIDsResponse SecureMifareIDs(SecureMifareIDsRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SecureMobileIDs",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        SecureMobileIDsResponse SecureMobileIDs(SecureMobileIDsRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "IssueRemoteIdentifier",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        IssueRemoteIdentifierResponse IssueRemoteIdentifier(IssueRemoteIdentifierRequest request);

        /// <summary>
        /// Declaration order does not affect dispatch. Each POST path must be unique within the
        /// contract, so two operations sharing one UriTemplate would stop the service host from
        /// opening.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetReaderType",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        GetReaderTypeResponse GetReaderType(GetReaderTypeRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "IsEncrypted",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        IsEncryptedResponse IsEncrypted(IsEncryptedRequest request);

        /// <summary>
        /// Every operation has its own response class, so the JSON shape of each reply is set by
        /// that class's serializable members.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetQuantity",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        GetQuantityResponse GetQuantity(GetQuantityRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetVersion",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        GetVersionResponse GetVersion(GetVersionRequest request);

        /// <summary>
        /// OPTIONS with the wildcard template * matches any path, such as a browser's CORS
        /// preflight for the POST routes. It has no parameters and a void result, so no request
        /// body is read and no response body is serialized. Anything the reply carries beyond an
        /// empty body comes from the implementing code.
        /// </summary>
        [OperationContract, WebInvoke(Method = "OPTIONS", UriTemplate = "*")]
        void GetOptions();

        /// <summary>
        /// GetIdentifiers comes after the OPTIONS wildcard but is not affected by it. The wildcard
        /// applies only to OPTIONS, and this path is matched for POST.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetIdentifiers",
         BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json,
         ResponseFormat = WebMessageFormat.Json)]
        GetIdentifiersResponse GetIdentifiers(GetIdentifiersRequest request);
    }
}
