/*
 * Plain data types shared by the biometric readers. BiometricRegistrationProgress carries a type
 * string. The fingerprint subclass adds a registration state, a text for each state, and an index
 * over the three finger-placement prompts. BiometricIdentifier carries a captured template as a
 * string with its quality and type.
 */
using System.Collections.Generic;

namespace BiometricIdentification
{
    public class BiometricRegistrationProgress
    {
        public string BiometricType;
    }

    public class FingerprintRegistrationProgress : BiometricRegistrationProgress
    {
        public enum State
        {
            WaitingFingerFirstTime,
            WaitingFingerAgain,
            WaitingFingerLastTime,
            WaitingRemoveFinger,
            Cancelled,
            Error,
            Success
        }

        public FingerprintRegistrationProgress()
        {
            this.BiometricType = BiometricIdentifier.BiometricTypeFingerPrint;
        }

        /// <summary>
        /// Every State has an entry, so looking up any enum value finds its user-facing text.
        /// </summary>
        public static Dictionary<State, string> FingerprintRegistrationStatusDescriptions = new Dictionary<State, string>
        {
            { State.WaitingFingerFirstTime,       "Put your finger on the sensor" },
            { State.WaitingFingerAgain,           "Put your finger on the sensor again" },
            { State.WaitingFingerLastTime,        "Put your finger on the sensor last time" },
            { State.WaitingRemoveFinger,          "Remove your finger from the sensor" },
            { State.Cancelled,                    "Fingerprint registration cancelled by the user" },
            { State.Error,                        "Fingerprint registration error" },
            { State.Success,                      "Fingerprint registered successfully" }
        };

        public State RegistrationState;

        /// <summary>
        /// A placement count maps to its prompt here: index 0 gives WaitingFingerFirstTime and
        /// index 2 gives WaitingFingerLastTime. Any index above 2 throws.
        /// </summary>
        public static State[] WaitingFingerStatusIndexed = new State[]
        {
            State.WaitingFingerFirstTime,
            State.WaitingFingerAgain,
            State.WaitingFingerLastTime
        };
    }

    /// <summary>
    /// The BioSmart readers fill Data with base64 of the native template bytes, while the ZKTeco
    /// reader stores the device's template string unchanged.
    /// </summary>
    public class BiometricIdentifier
    {
        //types of biometric data, currently supported
        public const string BiometricTypePalmVein = "PalmVein";
        public const string BiometricTypeFingerPrint = "FingerPrint";

        //fields
        public string BiometricType;
        public string Data;
        public int Quality;
        public string[] Bitmaps;
    }
}
