/*
 * Drives a networked ZKTeco reader through the zkemkeeper COM object. Init reads host:port from
 * settings, connects, checks the device's biometric option string and registers for events. Start
 * resets the auto-reset event and runs Enroll on a thread. Enroll deletes the fixed temporary
 * user's template, starts an enrollment and waits up to 20 s for OnEnrollFinger to signal. It then
 * reads the template, raises OnFingerPrintAcquired and returns the device to identify mode. The
 * score, enrollmentError and the wait handle are static, so every instance shares them.
 */
using System;
using System.Threading;


namespace ZKTeco
{
	public class MA300
	{
		// ZKTeco Fingerprint Attendace Reader 
		
		// Connection IP address and port
		public static string IPAddress;
		public static int IPPort;
		private const int DefaultIPPort = 4370;

		// Reader device id
		private static int iMachineNumber = 1;

		/// <summary>
		/// A fixed user id under which each capture is enrolled. Its template is deleted before and
		/// after every capture.
		/// </summary>
		private static string sEnrolledUserId = "65534";
		private static int iEnrolledFingerIndex = 0;
		private static int iEnrolledFingerFlag = 0;

		/// <summary>
		/// This single shared instance is raised on a timeout or failure, with empty Data and
		/// Quality 0.
		/// </summary>
		private static BiometricIdentification.BiometricIdentifier EmptyFingerprint =
			new BiometricIdentification.BiometricIdentifier {Data = "", Quality = 0, BiometricType = BiometricIdentification.BiometricIdentifier.BiometricTypeFingerPrint };

		
		// device instance
		public zkemkeeper.CZKEM axCZKEM1 = null;


		// thread and signals for enrollment
		private System.Threading.Thread enrolling_thread = null;
		public delegate void FingerPrintAcquiredDelegate(BiometricIdentification.BiometricIdentifier identifier);
		public event FingerPrintAcquiredDelegate OnFingerPrintAcquired;
		/// <summary>
		/// AutoReset means one Set releases a single WaitOne and then clears itself.
		/// </summary>
		static System.Threading.EventWaitHandle ewhEnrolled = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset);

		bool initialized = false;

		public MA300()
		{
			axCZKEM1 = new zkemkeeper.CZKEM();
			axCZKEM1.OnEnrollFinger += new zkemkeeper._IZKEMEvents_OnEnrollFingerEventHandler(axCZKEM1_OnEnrollFinger);
			axCZKEM1.OnFingerFeature += new zkemkeeper._IZKEMEvents_OnFingerFeatureEventHandler(axCZKEM1_OnFingerFeature);
		}

		~MA300()
		{
			Stop();
			Uninit();

			Trace("destroyed");
		}

		static void Trace(string format, params object[] args)
		{
			Utils.Logger.Instance.Trace("[ZKTeco.MA300] " + format, args);
		}

		static void Error(string format, params object[] args)
		{
			Utils.Logger.Instance.Error("[ZKTeco.MA300] " + string.Format(format, args));
		}

		/// <summary>
		/// The flag is checked again inside the lock so that two callers connect only once. A
		/// setting of "reader:5000" gives port 5000, while "reader" or "reader:x" falls back to
		/// 4370. An empty setting returns false without connecting.
		/// </summary>
		bool Init()
		{
			if (!initialized)
			{
				lock (this)
				{
					if (!initialized)
					{
						string[] subitems = Ralnono.Desktop.Application.Settings.Instance.ZKTecoReaderAddress.Split(new char[] { ':' });

						IPAddress = (subitems.Length >= 1) ? subitems[0] : "";
						if (IPAddress == "")
						{
							return false;
						}

						int port = DefaultIPPort;
						IPPort = (subitems.Length >= 2 && int.TryParse(subitems[1], out port)) ? port : DefaultIPPort;

						Trace("Connecting to {0}:{1}...", IPAddress, IPPort);
						if (axCZKEM1.Connect_Net(IPAddress, IPPort))
						{
							Trace("connected.");
							
							// Что выбраный прибор понимает по части биометрии: FP - отпечаток, Face - изображение лица, FV - отпечаток вены пальца, Palm - отпечаток вены ладони
							string biometricType = string.Empty; // первый символ значения ни разу не встречался: '1' - вкл., '0' - выкл. Второй символ: '1' - FP поддерживается, '0' - не поддерживается; третий - Face; девятый - Palm
							// If the device returns an empty option string, initialized stays
							// false and the connection is dropped below.
							axCZKEM1.GetSysOption(iMachineNumber, "BiometricType", out biometricType);

							if (!string.IsNullOrEmpty(biometricType))
							{
								bool fpSupported = (biometricType[1] == '1');
								bool faceSupported = (biometricType[2] == '1');

								Trace("FP is " + (fpSupported ? "supported" : "not supported"));
								Trace("Face is " + (faceSupported ? "supported" : "not supported"));

								if (biometricType.Length >= 9)
								{
									
									bool fingerVeinSupported = (biometricType[7] == '1');
									bool palmVeinSupported = (biometricType[8] == '1');

									Trace("FV is " + (fingerVeinSupported ? "supported" : "not supported"));
									Trace("Palm is " + (palmVeinSupported ? "supported" : "not supported"));
								}

								// Регистрация всех событий
								if (axCZKEM1.RegEvent(iMachineNumber, 65535))
								{
									initialized = true;
								}
							}
							// Disconnecting leaves initialized false, so the next Init reconnects
							// from scratch.
							if (!initialized)
							{
								int errorCode = 0;
								axCZKEM1.GetLastError(ref errorCode);
								if (errorCode != 0)
									Error("{0}:{1} Initialization error {2}", IPAddress, IPPort, errorCode.ToString());
								axCZKEM1.Disconnect();
							}
						}
						else
							Error("{0}:{1} Connection error {2}", IPAddress, IPPort, this.GetLastError().ToString());
					}
				}
			}
			return initialized;
		}

		/// <summary>
		/// The result goes into the static enrollmentError before Set, so Enroll reads it once it
		/// wakes.
		/// </summary>
		void axCZKEM1_OnEnrollFinger(int EnrollNumber, int FingerIndex, int ActionResult, int TemplateLength)
		{
			enrollmentError = ActionResult;
			if (ActionResult != 0)
			{
				Error("{0}:{1} Enrollment error {2}", IPAddress, IPPort, ActionResult.ToString());
			}
			else
			{
				Trace("{0}:{1} Enrollment is done for finger {2}, template length {3}", IPAddress, IPPort, FingerIndex, TemplateLength);
			}
			ewhEnrolled.Set();
		}

		private static int score;

		/// <summary>
		/// The lowest score of the capture wins. Starting from MaximalScore 100, features scored 80
		/// and then 65 leave 65, which becomes Quality.
		/// </summary>
		void axCZKEM1_OnFingerFeature(int Score)
		{
			score = Math.Min(score, Score);
			Trace("OnFingerFeature: new score = {0}, minimal score = {1}", Score, score);			
		}

		void Uninit()
		{
			if (initialized)
			{
				Trace("Disconnect...");
				axCZKEM1.Disconnect();
				Trace("disconnected.");
				initialized = false;
			}
		}

		public bool IsPresent()
		{
			return Init();
		}

		/// <summary>
		/// This means connected and registered, not that a capture thread is running.
		/// </summary>
		public bool Started()
		{
			return initialized;
		}

		public bool Start()
		{
			if (enrolling_thread != null && enrolling_thread.IsAlive) // already started
			{
				return true;
			}

			if (!Init())
			{
				return false;
			}

			// Before the thread starts, so a stale Set is dropped but a Stop that follows at once
			// still ends the capture's wait.
			ewhEnrolled.Reset();
			enrolling_thread = new System.Threading.Thread(()=>Enroll());
			enrolling_thread.Start(); // async start
			return true;
		}

		private const int EnrollmentTimeout = 20000; // 20 s
		private const int MaximalScore = 100;
		private static int enrollmentError = 0;

		public int GetLastError()
		{
			int idwErrorCode = 0;
            axCZKEM1.GetLastError(ref idwErrorCode);
            return idwErrorCode;
		}

		void Enroll()
		{
			Trace("Enrolling...");

			// Ending any pending device operation first lets the delete and the new enrollment
			// start from an idle state.
			axCZKEM1.CancelOperation();

			if (axCZKEM1.DelUserTmp(iMachineNumber, Convert.ToInt32(sEnrolledUserId), iEnrolledFingerIndex))
			{
				Trace("Temporary user template deleted");
			}
			else
			{
				Trace("Temporary user template deleting error " + GetLastError().ToString());
			}

			// Must run before StartEnrollEx, so this capture's events are not overwritten.
			enrollmentError = 0;
			score = MaximalScore;

			if (axCZKEM1.StartEnrollEx(sEnrolledUserId, iEnrolledFingerIndex, iEnrolledFingerFlag))
			{
				Trace("FP enrollment started");
				// This returns true when OnEnrollFinger or Stop calls Set, and false after 20000
				// ms.
				if (ewhEnrolled.WaitOne(EnrollmentTimeout))
				{
					int iTmpLength;
					string fingerData = "";
					int size = 0;

					var fp = EmptyFingerprint;
					// A nonzero ActionResult from the device skips reading the template, so
					// EmptyFingerprint is raised.
					if (enrollmentError == 0)
					{
						if (axCZKEM1.GetUserTmpExStr(iMachineNumber, sEnrolledUserId, iEnrolledFingerIndex, out iTmpLength, out fingerData, out size)) //get the corresponding templates string and length from the memory
						{
							Trace("fingerprint size={0}", size);
							fp = new BiometricIdentification.BiometricIdentifier
							{
								Data = fingerData,
								Quality = score,
								BiometricType = BiometricIdentification.BiometricIdentifier.BiometricTypeFingerPrint
							};
						}
						else
						{
							Error("{0}:{1} Getting user fingerint error {2}", IPAddress, IPPort, this.GetLastError().ToString());
						}
					}
					OnFingerPrintAcquired(fp);

					// After the result is delivered, the temporary template is removed and the
					// device is put back into identify mode.
					axCZKEM1.CancelOperation();

					if (axCZKEM1.DelUserTmp(iMachineNumber, Convert.ToInt32(sEnrolledUserId), iEnrolledFingerIndex))
					{
						Trace("Temporary user template deleted");
					}
					else
					{
						Trace("Temporary user template deleting error " + GetLastError().ToString());
					}

					if (axCZKEM1.StartIdentify())
					{
                        Trace("Identification started");
					}
					else
					{
						Error("Identification error " + GetLastError().ToString());
					}
				}
				else
				{
					// On a timeout, listeners still get an empty result, so a waiting caller is
					// always answered.
					OnFingerPrintAcquired(EmptyFingerprint);
					Trace("Fingerprint is not enrolled");
					axCZKEM1.CancelOperation();
				}
			}
			else
			{
				OnFingerPrintAcquired(EmptyFingerprint);
				Error("{0}:{1} Fingerprint enrollment error {2}", IPAddress, IPPort, GetLastError().ToString());
			}
		}

		/// <summary>
		/// Set wakes an Enroll that is still waiting, so Join does not sit out the full timeout.
		/// Enroll then takes the signalled path using the current enrollmentError. Uninit comes
		/// after Join so the disconnect does not race the thread.
		/// </summary>
		public void Stop()
		{
			if (enrolling_thread != null)
			{
				ewhEnrolled.Set();
				enrolling_thread.Join();
				enrolling_thread = null;
			}
			Uninit();
		}
	}
}
