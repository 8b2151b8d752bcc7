/*
 * Wrapped message contracts for the service's operations. In SOAP each body member is written as
 * an element inside a wrapper named by WrapperName. Over JSON, JsonBehavior's Formatter hands the
 * whole class to DataContractJsonSerializer, which ignores these attributes and writes the public
 * fields under their own names. A class with no members is a request that carries no input or a
 * reply that carries no output, and as JSON it is an empty object. DesktopService fills and reads
 * the fields directly.
 */
using System.ServiceModel;

namespace Ralnono.Desktop.Models
{
    /// <summary>
    /// Request and response messages of IJson and ISoap, shaped like those in Program.cs.
    /// </summary>
    [MessageContract(WrapperName = "EraseMifareID", IsWrapped = true)]
    public class EraseMifareIDRequest
    {
    }

    /// <summary>
    /// DesktopService throws NotSupported for EraseMifareID before it builds this reply, so the
    /// reply is never sent; the same holds for the GetIdentifierInfo, SecureMifareIDs,
    /// SecureMifarePlusIDs and GetEncryptedMifareID replies.
    /// </summary>
    [MessageContract(WrapperName = "EraseMifareIDResponse", IsWrapped = true)]
    public class EraseMifareIDResponse
    {
    }

    [MessageContract(WrapperName = "GetIdentifierInfo", IsWrapped = true)]
    public class GetIdentifierInfoRequest
    {
    }

    [MessageContract(WrapperName = "GetIdentifierInfoResponse", IsWrapped = true)]
    public class GetIdentifierInfoResponse
    {
    }

    [MessageContract(WrapperName = "GetEmailServer", IsWrapped = true)]
    public class GetEmailServerRequest
    {
    }

    /// <summary>
    /// Copied field by field from Settings; Port is 25 and the strings are empty while no settings
    /// file sets them.
    /// </summary>
    [MessageContract(WrapperName = "GetEmailServerResponse", IsWrapped = true)]
    public class GetEmailServerResponse
    {
        [MessageBodyMember]
        public string Host;
        [MessageBodyMember]
        public int Port;
        [MessageBodyMember]
        public string From;
        [MessageBodyMember]
        public string UserName;
        [MessageBodyMember]
        public string Password;
    }

    /// <summary>
    /// Identifiers is empty when the call only started the readers; RegistrationStatus holds the
    /// last progress text the Anviz reader reported, or is empty before any report.
    /// </summary>
    [MessageContract(WrapperName = "GetBiometricIdentifiersResponse", IsWrapped = true)]
    public class GetBiometricIdentifiersResponse
    {
        [MessageBodyMember]
        public BiometricIdentification.BiometricIdentifier[] Identifiers;
        [MessageBodyMember]
        public string RegistrationStatus;
    }

    [MessageContract(WrapperName = "GetCapabilities", IsWrapped = true)]
    public class GetCapabilitiesRequest
    {
    }

    /// <summary>
    /// Both bytes come from two separate commands to the same reader, the first one found at Start,
    /// and are passed on unchanged.
    /// </summary>
    [MessageContract(WrapperName = "GetCapabilitiesResponse", IsWrapped = true)]
    public class GetCapabilitiesResponse
    {
        [MessageBodyMember]
        public byte HardwareSupportedTypes;
        [MessageBodyMember]
        public byte SupportedTypes;
    }

    [MessageContract(WrapperName = "GetOutputInterface", IsWrapped = true)]
    public class GetOutputInterfaceRequest
    {
    }

    [MessageContract(WrapperName = "GetOutputInterfaceResponse", IsWrapped = true)]
    public class GetOutputInterfaceResponse
    {
        /// <summary>
        /// Passed through unchanged from the reader, and SetOutputInterfaceRequest sends a value
        /// back with no check in the service; the facility code bytes travel the same way.
        /// </summary>
        [MessageBodyMember]
        public byte OutputInterface;
    }

    [MessageContract(WrapperName = "GetFacilityCode", IsWrapped = true)]
    public class GetFacilityCodeRequest
    {
    }

    [MessageContract(WrapperName = "GetFacilityCodeResponse", IsWrapped = true)]
    public class GetFacilityCodeResponse
    {
        [MessageBodyMember]
        public byte FacilityCode;
    }

    [MessageContract(WrapperName = "GetIndication", IsWrapped = true)]
    public class GetIndicationRequest
    {
    }

    /// <summary>
    /// The four bytes are filled through GetIndication's out parameters in the order declared here,
    /// and SetIndicationRequest sends them back in the same order.
    /// </summary>
    [MessageContract(WrapperName = "GetIndicationResponse", IsWrapped = true)]
    public class GetIndicationResponse
    {
        [MessageBodyMember]
        public byte WaitIndicationExternal;
        [MessageBodyMember]
        public byte WaitIndicationInitial;
        [MessageBodyMember]
        public byte ReadIndication;
        [MessageBodyMember]
        public byte ReadIndicationTime;
    }

    [MessageContract(WrapperName = "GetBleEncryption", IsWrapped = true)]
    public class GetBleEncryptionRequest
    {
    }

    [MessageContract(WrapperName = "GetBleEncryptionResponse", IsWrapped = true)]
    public class GetBleEncryptionResponse
    {
        /// <summary>
        /// The same reader answer as IsEncryptedResponse.Encrypted.
        /// </summary>
        [MessageBodyMember]
        public bool Enabled;
    }

    [MessageContract(WrapperName = "SecureMifarePlusIDs", IsWrapped = true)]
    public class SecureMifarePlusIDsRequest
    {
    }

    [MessageContract(WrapperName = "SecureMifarePlusIDsResponse", IsWrapped = true)]
    public class SecureMifarePlusIDsResponse
    {
    }

    /// <summary>
    /// Each field overwrites its counterpart in Settings, and the settings are then saved, so a
    /// member the client leaves out becomes null, or 0 for Port.
    /// </summary>
    [MessageContract(WrapperName = "SetEmailServer", IsWrapped = true)]
    public class SetEmailServerRequest
    {
        [MessageBodyMember]
        public string Host;
        [MessageBodyMember]
        public int Port;
        [MessageBodyMember]
        public string From;
        [MessageBodyMember]
        public string UserName;
        [MessageBodyMember]
        public string Password;
    }

    [MessageContract(WrapperName = "SetEmailServerResponse", IsWrapped = true)]
    public class SetEmailServerResponse
    {
    }

    [MessageContract(WrapperName = "GetEncryptedMifareID", IsWrapped = true)]
    public class GetEncryptedMifareIDRequest
    {
    }

    [MessageContract(WrapperName = "GetEncryptedMifareIDResponse", IsWrapped = true)]
    public class GetEncryptedMifareIDResponse
    {
    }

    [MessageContract(WrapperName = "Authorization", IsWrapped = true)]
    public class AuthorizationRequest
    {
        /// <summary>
        /// Sent as the four bytes from BitConverter.GetBytes in the machine's byte order: on a
        /// little-endian host 0x01020304 goes out as 04 03 02 01.
        /// </summary>
        [MessageBodyMember]
        public uint AccessCode;
    }

    [MessageContract(WrapperName = "AuthorizationResponse", IsWrapped = true)]
    public class AuthorizationResponse
    {
    }

    [MessageContract(WrapperName = "UploadFirmware", IsWrapped = true)]
    public class UploadFirmwareRequest
    {
        /// <summary>
        /// Handed whole to the reader's UploadFirmware; JSON carries it as an array of numbers and
        /// SOAP as base64 text.
        /// </summary>
        [MessageBodyMember]
        public byte[] Firmware;
    }

    [MessageContract(WrapperName = "UploadFirmwareResponse", IsWrapped = true)]
    public class UploadFirmwareResponse
    {
    }

    [MessageContract(WrapperName = "SetIndication", IsWrapped = true)]
    public class SetIndicationRequest
    {
        [MessageBodyMember]
        public byte WaitIndicationExternal;
        [MessageBodyMember]
        public byte WaitIndicationInitial;
        [MessageBodyMember]
        public byte ReadIndication;
        [MessageBodyMember]
        public byte ReadIndicationTime;
    }

    [MessageContract(WrapperName = "SetIndicationResponse", IsWrapped = true)]
    public class SetIndicationResponse
    {
    }

    [MessageContract(WrapperName = "SetFacilityCode", IsWrapped = true)]
    public class SetFacilityCodeRequest
    {
        [MessageBodyMember]
        public byte FacilityCode;
    }

    [MessageContract(WrapperName = "SetFacilityCodeResponse", IsWrapped = true)]
    public class SetFacilityCodeResponse
    {
    }

    [MessageContract(WrapperName = "SetOutputInterface", IsWrapped = true)]
    public class SetOutputInterfaceRequest
    {
        [MessageBodyMember]
        public byte OutputInterface;
    }

    [MessageContract(WrapperName = "SetOutputInterfaceResponse", IsWrapped = true)]
    public class SetOutputInterfaceResponse
    {
    }

    [MessageContract(WrapperName = "SetBleEncryption", IsWrapped = true)]
    public class SetBleEncryptionRequest
    {
        /// <summary>
        /// Handled like SecureMobileIDsRequest.Key: both go to SetBleEncryptionKey.
        /// </summary>
        [MessageBodyMember]
        public uint Key;
    }

    [MessageContract(WrapperName = "SetBleEncryptionResponse", IsWrapped = true)]
    public class SetBleEncryptionResponse
    {
    }

    [MessageContract(WrapperName = "SetReaderType", IsWrapped = true)]
    public class SetReaderTypeRequest
    {
        /// <summary>
        /// Passed to SetSupportedIdentifierTypes; GetReaderTypeResponse.SupportedTypes reads the
        /// reader's value back.
        /// </summary>
        [MessageBodyMember]
        public byte SupportedTypes;
    }

    [MessageContract(WrapperName = "SetReaderTypeResponse", IsWrapped = true)]
    public class SetReaderTypeResponse
    {
    }

    [MessageContract(WrapperName = "SecureMifareIDs", IsWrapped = true)]
    public class SecureMifareIDsRequest
    {
    }

    [MessageContract(WrapperName = "SecureMifareIDsResponse", IsWrapped = true)]
    public class SecureMifareIDsResponse
    {
    }

    [MessageContract(WrapperName = "SecureMobileIDs", IsWrapped = true)]
    public class SecureMobileIDsRequest
    {
        [MessageBodyMember]
        public uint Key;
    }

    [MessageContract(WrapperName = "SecureMobileIDsResponse", IsWrapped = true)]
    public class SecureMobileIDsResponse
    {
    }

    [MessageContract(WrapperName = "IssueRemoteIdentifier", IsWrapped = true)]
    public class IssueRemoteIdentifierRequest
    {
        /// <summary>
        /// Email is the recipient and Identifier the whole mail body; the subject is fixed by the
        /// service, and the sender comes from the settings.
        /// </summary>
        [MessageBodyMember]
        public string Email;
        [MessageBodyMember]
        public string Identifier;
    }

    [MessageContract(WrapperName = "IssueRemoteIdentifierResponse", IsWrapped = true)]
    public class IssueRemoteIdentifierResponse
    {
    }

    [MessageContract(WrapperName = "GetReaderType", IsWrapped = true)]
    public class GetReaderTypeRequest
    {
    }

    [MessageContract(WrapperName = "GetReaderTypeResponse", IsWrapped = true)]
    public class GetReaderTypeResponse
    {
        [MessageBodyMember]
        public byte SupportedTypes;
    }

    [MessageContract(WrapperName = "IsEncrypted", IsWrapped = true)]
    public class IsEncryptedRequest
    {
    }

    [MessageContract(WrapperName = "IsEncryptedResponse", IsWrapped = true)]
    public class IsEncryptedResponse
    {
        [MessageBodyMember]
        public bool Encrypted;
    }
} // namespace Ralnono.Desktop.Models
