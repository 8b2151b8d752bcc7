/*
 * Serves the operations from one shared instance. Start finds the card readers once, and most card
 * operations go to the first of them through the Reader property, which throws ReaderNotFound when
 * there is none. Card codes collect in the UsbReader queue and GetIdentifiers drains them.
 * Fingerprints and palm veins reach the biometricIdentifiers list through the events wired in the
 * constructor, and GetBiometricIdentifiers either drains that list or starts the readers. The
 * email operations read and write Settings, which IssueRemoteIdentifier uses to send mail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.ServiceModel;
using System.ServiceModel.Web;
using BiometricIdentification;
using Ralnono.Desktop.Application;
using Ralnono.Desktop.Interface;
using Ralnono.Desktop.Models;
using Utils;

namespace Ralnono.Desktop.Service
{
    /// <summary>
    /// The operations of IJson and ISoap over the readers. "The reader" is the first USB reader
    /// that answered at Start. Mono answers every exception, FaultException too, with a bare
    /// internal fault unless exception details are included: with them the fault's reason is
    /// the Error's code and details.
    /// </summary>
    [ServiceBehavior(Namespace = Constants.NamespaceUrl, InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class DesktopService : IJson, ISoap
    {
        /// <summary>
        /// Every reader object lives as long as the single service instance and is shared by all
        /// calls.
        /// </summary>
        readonly UsbReader usbReader = new UsbReader();
        internal readonly Anviz.UsbFingerPrintReader anviz = new Anviz.UsbFingerPrintReader();
        readonly BioSmart.UsbFingerPrintReader bioSmartFingerPrint = new BioSmart.UsbFingerPrintReader();
        readonly BioSmart.UsbPalmVeinReader bioSmartPalmVein = new BioSmart.UsbPalmVeinReader();
        internal readonly ZKTeco.MA300 ma300 = new ZKTeco.MA300();

        /// <summary>
        /// What the biometric readers acquired and no call has returned yet.
        /// </summary>
        readonly List<BiometricIdentifier> biometricIdentifiers = new List<BiometricIdentifier>();
        /// <summary>
        /// Set only by the Anviz progress event and never cleared, so each GetBiometricIdentifiers
        /// reply carries the latest text.
        /// </summary>
        string registrationStatus = "";

        public DesktopService()
        {
            anviz.OnFingerPrintAcquired += Keep;
            // The event's argument is cast to FingerprintRegistrationProgress, and its
            // RegistrationState picks the text from the descriptions table.
            anviz.OnRegistrationProgress += progress => registrationStatus =
                FingerprintRegistrationProgress.FingerprintRegistrationStatusDescriptions[((FingerprintRegistrationProgress)progress).RegistrationState];
            bioSmartFingerPrint.OnFingerPrintAcquired += Keep;
            bioSmartPalmVein.OnPalmVeinAcquired += Keep;
            ma300.OnFingerPrintAcquired += Keep;
        }

        void Keep(BiometricIdentifier identifier)
        {
            // Pairs with the lock in GetBiometricIdentifiers: an identifier added while a call
            // takes and removes entries is either returned by that call or left for the next one,
            // never dropped.
            lock (biometricIdentifiers)
            {
                biometricIdentifiers.Add(identifier);
            }
        }

        public void Start()
        {
            // Blocks until every serial port has been tried; before this runs, the card operations
            // find no reader.
            usbReader.Open();
        }

        public void Stop()
        {
            // The USB card readers are closed and cleared first, then each biometric reader's Stop
            // is called, whether or not that reader was started.
            usbReader.Close();
            anviz.Stop();
            bioSmartFingerPrint.Stop();
            bioSmartPalmVein.Stop();
            ma300.Stop();
        }

        /// <summary>
        /// A reader whose SDK library cannot be loaded counts as not present.
        /// </summary>
        static bool Present(Func<bool> isPresent)
        {
            try
            {
                // Any exception other than DllNotFoundException from the check still reaches the
                // caller.
                return isPresent();
            }
            catch (DllNotFoundException)
            {
                return false;
            }
        }

        UsbReaderMini.CardReading Reader
        {
            get
            {
                // Readers is filled only by Open, so before Start, or when no port answered, every
                // reader operation fails here.
                if (usbReader.Readers.Count == 0)
                {
                    throw new Error(Error.Codes.ReaderNotFound);
                }
                return usbReader.Readers[0];
            }
        }

        public GetQuantityResponse GetQuantity(GetQuantityRequest request)
        {
            // Counts without going through Reader, so with zero readers the result is 0 rather
            // than a fault.
            return new GetQuantityResponse { Quantity = (uint)usbReader.Readers.Count };
        }

        public GetVersionResponse GetVersion(GetVersionRequest request)
        {
            var response = new GetVersionResponse();
            // The version strings go straight into the response fields through the out parameters.
            Reader.GetVersion(out response.Model, out response.Serial, out response.Version);
            return response;
        }

        public GetIdentifiersResponse GetIdentifiers(GetIdentifiersRequest request)
        {
            // An empty or missing OutputAs stands for "{0}", the code alone; otherwise each code
            // fills placeholder 0 of OutputAs, formatted through CustomStringFormat.
            string format = string.IsNullOrEmpty(request.OutputAs) ? "{0}" : request.OutputAs;
            var identifiers = new List<string>();
            string code;
            // Drains every code queued so far, oldest first; a code that arrives during the loop
            // may join this reply, and each code is returned by one call only.
            while (usbReader.CardCodes.TryDequeue(out code))
            {
                identifiers.Add(string.Format(CustomStringFormat.Instance, format, code));
            }
            return new GetIdentifiersResponse { Identifiers = identifiers.ToArray() };
        }

        public GetCapabilitiesResponse GetCapabilities(GetCapabilitiesRequest request)
        {
            // Taken once, so both commands go to the same reader and the empty check runs only
            // once.
            var reader = Reader;
            return new GetCapabilitiesResponse { HardwareSupportedTypes = reader.GetHardwareSupportedTypes(), SupportedTypes = reader.GetSupportedTypes() };
        }

        public GetReaderTypeResponse GetReaderType(GetReaderTypeRequest request)
        {
            return new GetReaderTypeResponse { SupportedTypes = Reader.GetSupportedTypes() };
        }

        public SetReaderTypeResponse SetReaderType(SetReaderTypeRequest request)
        {
            Reader.SetSupportedIdentifierTypes(request.SupportedTypes);
            return new SetReaderTypeResponse();
        }

        public GetOutputInterfaceResponse GetOutputInterface(GetOutputInterfaceRequest request)
        {
            return new GetOutputInterfaceResponse { OutputInterface = Reader.GetOutputInterface() };
        }

        public SetOutputInterfaceResponse SetOutputInterface(SetOutputInterfaceRequest request)
        {
            Reader.SetOutputInterface(request.OutputInterface);
            return new SetOutputInterfaceResponse();
        }

        public GetFacilityCodeResponse GetFacilityCode(GetFacilityCodeRequest request)
        {
            return new GetFacilityCodeResponse { FacilityCode = Reader.GetFacilityCode() };
        }

        public SetFacilityCodeResponse SetFacilityCode(SetFacilityCodeRequest request)
        {
            Reader.SetFacilityCode(request.FacilityCode);
            return new SetFacilityCodeResponse();
        }

        public GetIndicationResponse GetIndication(GetIndicationRequest request)
        {
            var response = new GetIndicationResponse();
            Reader.GetIndication(out response.WaitIndicationExternal, out response.WaitIndicationInitial, out response.ReadIndication, out response.ReadIndicationTime);
            return response;
        }

        public SetIndicationResponse SetIndication(SetIndicationRequest request)
        {
            Reader.SetIndication(request.WaitIndicationExternal, request.WaitIndicationInitial, request.ReadIndication, request.ReadIndicationTime);
            return new SetIndicationResponse();
        }

        public GetBleEncryptionResponse GetBleEncryption(GetBleEncryptionRequest request)
        {
            return new GetBleEncryptionResponse { Enabled = Reader.IsBleEncryptionEnabled() };
        }

        /// <summary>
        /// Key 0 turns the encryption off.
        /// </summary>
        public SetBleEncryptionResponse SetBleEncryption(SetBleEncryptionRequest request)
        {
            Reader.SetBleEncryptionKey(request.Key);
            return new SetBleEncryptionResponse();
        }

        /// <summary>
        /// The mobile IDs are the BLE IDs.
        /// </summary>
        public IsEncryptedResponse IsEncrypted(IsEncryptedRequest request)
        {
            return new IsEncryptedResponse { Encrypted = Reader.IsBleEncryptionEnabled() };
        }

        public SecureMobileIDsResponse SecureMobileIDs(SecureMobileIDsRequest request)
        {
            // The same command as SetBleEncryption, so key 0 turns the encryption off here too.
            Reader.SetBleEncryptionKey(request.Key);
            return new SecureMobileIDsResponse();
        }

        /// <summary>
        /// A refused code comes back as the reader's AccessDenied result.
        /// </summary>
        public AuthorizationResponse Authorization(AuthorizationRequest request)
        {
            // BitConverter gives the four bytes of the code in the machine's byte order, low byte
            // first on a little-endian host.
            Reader.writeProperty(UsbReaderMini.PacketBE.Property.PROPERTY_ID_ENGINEER_ACCESS_CODE, BitConverter.GetBytes(request.AccessCode));
            return new AuthorizationResponse();
        }

        public UploadFirmwareResponse UploadFirmware(UploadFirmwareRequest request)
        {
            Reader.UploadFirmware(request.Firmware);
            return new UploadFirmwareResponse();
        }

        public GetEmailServerResponse GetEmailServer(GetEmailServerRequest request)
        {
            var settings = Settings.Instance;
            return new GetEmailServerResponse { Host = settings.EmailServerHost, Port = settings.EmailServerPort, From = settings.EmailServerFrom,
                UserName = settings.EmailServerUserName, Password = settings.EmailServerPassword };
        }

        /// <summary>
        /// Keeps the email server in the settings file.
        /// </summary>
        public SetEmailServerResponse SetEmailServer(SetEmailServerRequest request)
        {
            var settings = Settings.Instance;
            // Settings.Instance is the one shared object, so the new values hold for later calls
            // even if Save then fails; Save rewrites the whole file, reader settings included.
            settings.EmailServerHost = request.Host;
            settings.EmailServerPort = request.Port;
            settings.EmailServerFrom = request.From;
            settings.EmailServerUserName = request.UserName;
            settings.EmailServerPassword = request.Password;
            settings.Save();
            return new SetEmailServerResponse();
        }

        /// <summary>
        /// Mails the identifier to the address through the email server of the settings.
        /// </summary>
        public IssueRemoteIdentifierResponse IssueRemoteIdentifier(IssueRemoteIdentifierRequest request)
        {
            var settings = Settings.Instance;
            // With no host there is nowhere to send, so the call fails as NotSupported before any
            // connection is made.
            if (string.IsNullOrEmpty(settings.EmailServerHost))
            {
                throw new Error(Error.Codes.NotSupported);
            }
            using (var client = new SmtpClient(settings.EmailServerHost, settings.EmailServerPort))
            {
                // Without a user name the mail goes out with no credentials, and the password is
                // not used.
                if (!string.IsNullOrEmpty(settings.EmailServerUserName))
                {
                    client.Credentials = new NetworkCredential(settings.EmailServerUserName, settings.EmailServerPassword);
                }
                // Send blocks until the server takes the mail; its exceptions pass to the caller
                // as a fault.
                client.Send(settings.EmailServerFrom, request.Email, "Remote identifier", request.Identifier);
            }
            return new IssueRemoteIdentifierResponse();
        }

        /// <summary>
        /// Returns, and forgets, the kept identifiers of the requested types. With none kept, it
        /// starts every present reader of those types; a client calls again until identifiers come.
        /// </summary>
        public GetBiometricIdentifiersResponse GetBiometricIdentifiers(GetBiometricIdentifiersRequest request)
        {
            // A non-empty BiometricTypes wins; a null or empty one gives a one-item list holding
            // BiometricType, since a null ?.Length compared with > 0 is false.
            string[] types = request.BiometricTypes?.Length > 0 ? request.BiometricTypes : new[] { request.BiometricType };
            BiometricIdentifier[] identifiers;
            lock (biometricIdentifiers)
            {
                // Only the requested types are taken; identifiers of other types stay kept for
                // calls that ask for them.
                identifiers = biometricIdentifiers.Where(identifier => types.Contains(identifier.BiometricType)).ToArray();
                biometricIdentifiers.RemoveAll(identifier => types.Contains(identifier.BiometricType));
            }
            // Readers are started only when nothing was kept, so a call that returns identifiers
            // never starts one.
            if (identifiers.Length == 0)
            {
                bool started = false;
                if (types.Contains(BiometricIdentifier.BiometricTypeFingerPrint))
                {
                    // Set on every such call before any Start, even when the Anviz reader turns
                    // out to be absent.
                    anviz.IdentificationMode = request.BiometricIdentificationMode;
                    // |= does not short-circuit, so every present reader is tried even after one
                    // has started, while && starts a reader only if it is present.
                    started |= Present(anviz.IsPresent) && anviz.Start();
                    started |= Present(bioSmartFingerPrint.IsPresent) && bioSmartFingerPrint.Start();
                    started |= Present(ma300.IsPresent) && ma300.Start();
                }
                if (types.Contains(BiometricIdentifier.BiometricTypePalmVein))
                {
                    started |= Present(bioSmartPalmVein.IsPresent) && bioSmartPalmVein.Start();
                }
                if (!started)
                {
                    // Thrown only when nothing was kept and no reader could start; otherwise the
                    // empty array tells the client to call again.
                    throw new Error(Error.Codes.ReaderNotFound);
                }
            }
            return new GetBiometricIdentifiersResponse { Identifiers = identifiers, RegistrationStatus = registrationStatus };
        }

        // No reader command exists for the Mifare operations and GetIdentifierInfo.

        public EraseMifareIDResponse EraseMifareID(EraseMifareIDRequest request)
        {
            throw new Error(Error.Codes.NotSupported);
        }

        public SecureMifareIDsResponse SecureMifareIDs(SecureMifareIDsRequest request)
        {
            throw new Error(Error.Codes.NotSupported);
        }

        public SecureMifarePlusIDsResponse SecureMifarePlusIDs(SecureMifarePlusIDsRequest request)
        {
            throw new Error(Error.Codes.NotSupported);
        }

        public GetEncryptedMifareIDResponse GetEncryptedMifareID(GetEncryptedMifareIDRequest request)
        {
            throw new Error(Error.Codes.NotSupported);
        }

        public GetIdentifierInfoResponse GetIdentifierInfo(GetIdentifierInfoRequest request)
        {
            throw new Error(Error.Codes.NotSupported);
        }

        /// <summary>
        /// The CORS preflight reply.
        /// </summary>
        public void GetOptions()
        {
            // Only the methods and headers are set here; JsonBehavior's inspector adds the
            // Allow-Origin header to this reply as it does to every other.
            var headers = WebOperationContext.Current.OutgoingResponse.Headers;
            headers.Add("Access-Control-Allow-Methods", "POST");
            headers.Add("Access-Control-Allow-Headers", "Content-Type");
        }
    }
} // namespace Ralnono.Desktop.Service
