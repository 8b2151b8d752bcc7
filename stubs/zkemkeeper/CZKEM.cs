// Stand-in of the fingerprint terminal SDK's COM class, compiled into the service: only the
// members ZKTeco.MA300 calls. It drives no real terminal: Connect_Net records the address, the
// terminal reports fingerprints as its biometric type, and an enrolment makes a template on a
// background thread from three finger presses, each with its feature score.
using System;
using System.Collections.Generic;
using System.Threading;

namespace zkemkeeper
{
    public class CZKEM
    {
        public event _IZKEMEvents_OnEnrollFingerEventHandler OnEnrollFinger;
        public event _IZKEMEvents_OnFingerFeatureEventHandler OnFingerFeature;

        string address;
        int lastError;
        readonly Dictionary<string, string> templates = new Dictionary<string, string>();
        readonly Random random = new Random();

        public bool Connect_Net(string ipAddress, int port)
        {
            address = ipAddress + ":" + port;
            return true;
        }

        public void Disconnect()
        {
            address = null;
        }

        /// <summary>
        /// "BiometricType" gives one character a kind; the second, fingerprints, is on.
        /// </summary>
        public bool GetSysOption(int machineNumber, string option, out string value)
        {
            value = option == "BiometricType" && address != null ? "010000000" : "";
            return value != "";
        }

        public bool RegEvent(int machineNumber, int eventMask)
        {
            return address != null;
        }

        public bool GetLastError(ref int errorCode)
        {
            errorCode = lastError;
            return true;
        }

        public bool CancelOperation()
        {
            return address != null;
        }

        public bool DelUserTmp(int machineNumber, int enrollNumber, int fingerIndex)
        {
            lock (templates)
            {
                bool deleted = templates.Remove(enrollNumber + "/" + fingerIndex);
                lastError = deleted ? 0 : -1;
                return deleted;
            }
        }

        /// <summary>
        /// Three presses, a feature score each, then the template of the finger and the end of
        /// the enrolment with result 0.
        /// </summary>
        public bool StartEnrollEx(string userId, int fingerIndex, int flag)
        {
            if (address == null)
            {
                return false;
            }
            new Thread(() =>
            {
                var template = new byte[512];
                for (int press = 0; press < 3; ++press)
                {
                    Thread.Sleep(300);
                    lock (random)
                    {
                        OnFingerFeature?.Invoke(random.Next(50, 101));
                        random.NextBytes(template);
                    }
                }
                lock (templates)
                {
                    templates[userId + "/" + fingerIndex] = Convert.ToBase64String(template);
                }
                OnEnrollFinger?.Invoke(int.Parse(userId), fingerIndex, 0, template.Length);
            }) { IsBackground = true }.Start();
            return true;
        }

        public bool GetUserTmpExStr(int machineNumber, string enrollNumber, int fingerIndex, out int tmpLength, out string tmpData, out int size)
        {
            lock (templates)
            {
                templates.TryGetValue(enrollNumber + "/" + fingerIndex, out tmpData);
            }
            tmpLength = size = tmpData?.Length ?? 0;
            lastError = tmpData == null ? -1 : 0;
            return tmpData != null;
        }

        public bool StartIdentify()
        {
            return address != null;
        }
    }
}
