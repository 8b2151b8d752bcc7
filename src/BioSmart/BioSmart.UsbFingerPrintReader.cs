using System;
using System.Threading;


namespace BioSmart
{
	/// <summary>
	/// USB fingerprint reader with the same IsPresent/Start/Stop shape as the other readers.
	/// OnFingerPrintAcquired is raised from the worker thread.
	/// </summary>
	internal class UsbFingerPrintReader : IDisposable
	{
		// BioSmart FingerPrint USB Reader - one of http://www.biosmart.net/en/support/download.html builds (ask):
		// fpocx5.dll, BS_FPOCX5.dll ....

		private IntPtr fpsdk_handle = IntPtr.Zero;
		private int fpsdk_error = 0;
		private string fpsdk_method = "";
		public delegate void FingerPrintAcquiredDelegate(BiometricIdentification.BiometricIdentifier identifier);

		public event FingerPrintAcquiredDelegate OnFingerPrintAcquired;

		private Thread enrolling_thread = null;

		public UsbFingerPrintReader()
		{
		}

		/// <summary>
		/// The thread is joined before Uninit releases the handle it may be using.
		/// </summary>
		~UsbFingerPrintReader()
		{
			Stop(); // cancel thread first
			Uninit();
		}

		/// <summary>
		/// Pairs the last error code with the step that produced it, as in "Error 5: cannot
		/// &lt;step&gt;".
		/// </summary>
		public string GetErrorDescription()
		{
			return string.Format("Error {0}: cannot {1}", fpsdk_error, fpsdk_method);
		}

		/// <summary>
		/// Loads the SDK; fpsdk_method and fpsdk_error keep the failing step for
		/// GetErrorDescription. A nonzero handle skips setup entirely.
		/// </summary>
		bool Init()
		{
			if (fpsdk_handle == IntPtr.Zero)
			{
				try
				{
					fpsdk_method = "load fingerprint SDK";
					fpsdk_error = FingerPrintSdk.NativeMethods.fpsdk5_init_library(out fpsdk_handle);
					// A zero handle counts as failure even when the code is OK.
					if (fpsdk_error != 0 || fpsdk_handle == IntPtr.Zero)
					{
						Uninit();
						return false;
					}
				}
				catch (Exception e)
				{
					Utils.Logger.Instance.TraceException(e, "Cannot initialize fingerprint reader. " + GetErrorDescription());
					return false;
				}
			}
			return true;
		}

		void Uninit()
		{
			if (fpsdk_handle != IntPtr.Zero)
			{
				Thread.Sleep(50);
				FingerPrintSdk.NativeMethods.fpsdk5_uninit(out fpsdk_handle);
				// Forced to zero whatever uninit writes back, so Started returns false and a
				// second Uninit does nothing.
				fpsdk_handle = IntPtr.Zero;
				Thread.Sleep(50);
			}
		}

		public bool IsPresent()
		{
			return Init(); // not start actually
		}

		public bool Started()
		{
			return (fpsdk_handle != IntPtr.Zero); // or call fpsdk5_is_active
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

			enrolling_thread = new Thread(()=>Enroll());
			enrolling_thread.Start(); // async start
			return true;
		}

		private void Enroll()
		{
			Console.WriteLine("enrolling...");

			var fp = new FingerPrintSdk.NativeMethods.BSSDK_TEMPLATE_DATA();

			fpsdk_method = "enroll fingerprint template";
			fpsdk_error = FingerPrintSdk.NativeMethods.fpsdk5_enroll(fpsdk_handle, ref fp);
			if (fpsdk_error != 0)
			{
				return;
			}

			Console.WriteLine("fingerprint quality = {0}, size={1}", fp.quality, fp.data.Length);
			var p = new BiometricIdentification.BiometricIdentifier
			{
				Data = System.Convert.ToBase64String(fp.data),
				Quality = fp.quality,
				BiometricType = BiometricIdentification.BiometricIdentifier.BiometricTypeFingerPrint
			};

			OnFingerPrintAcquired(p);
		}

		/// <summary>
		/// Cancels and joins only a live thread. Uninit runs in every case.
		/// </summary>
		public void Stop()
		{
			if (enrolling_thread != null && enrolling_thread.IsAlive) // already started
			{
				lock (this)
				{
					if (enrolling_thread != null && enrolling_thread.IsAlive)
					{
						FingerPrintSdk.NativeMethods.fpsdk5_cancel(fpsdk_handle);
					}
				}
				enrolling_thread.Join();
				enrolling_thread = null;
			}
			Uninit();
		}

		#region IDisposable Support
		private bool disposedValue = false; // Для определения избыточных вызовов

		/// <summary>
		/// disposedValue makes repeated Dispose calls no-ops. Stop runs only on an explicit
		/// Dispose.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					Stop(); // cancel thread first
				}
				disposedValue = true;
			}
		}

		public void Dispose()
		{
			// Не изменяйте этот код. Разместите код очистки выше, в методе Dispose(bool disposing).
			Dispose(true);
		}
		#endregion
	}
}
