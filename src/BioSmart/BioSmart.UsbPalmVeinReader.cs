/*
 * Wraps a native palm-vein SDK that is driven through a single handle. Init loads the library,
 * sets the registration template parameters and starts the scanners, stopping at the first failing
 * step. Start runs Init and then calls the blocking enroll on a background thread, which raises
 * OnPalmVeinAcquired with a base64 template when it succeeds. Stop cancels that call, joins the
 * thread and only then releases the handle. pvsdk_method and pvsdk_error record the last step
 * tried, and GetErrorDescription reports it.
 */
using System;
using System.Threading;


namespace BioSmart
{
	internal class UsbPalmVeinReader : IDisposable
	{
		// BioSmart PalmVein USB Reader - one of http://www.biosmart.net/en/support/download.html builds (ask):
		// PVSDK5x.dll...

		private IntPtr pvsdk_handle = IntPtr.Zero;
		/// <summary>
		/// These are written by Init on the caller's thread and by Enroll on the worker thread, so
		/// GetErrorDescription shows whichever step ran last.
		/// </summary>
		private int pvsdk_error = 0;
		private string pvsdk_method = "";

		public delegate void PalmVeinAcquiredDelegate(BiometricIdentification.BiometricIdentifier identifier);

		public event PalmVeinAcquiredDelegate OnPalmVeinAcquired;

		private Thread enrolling_thread = null;

		public UsbPalmVeinReader()
		{
		}

		/// <summary>
		/// Stop already ends with Uninit, and Uninit clears the handle, so the second call does
		/// nothing.
		/// </summary>
		~UsbPalmVeinReader()
		{
			Stop(); // cancel thread first
			Uninit();
		}

		public string GetErrorDescription()
		{
			return string.Format("Error {0}: cannot {1}", pvsdk_error, pvsdk_method);
		}


		/// <summary>
		/// The do/while(false) lets each failed step break to one shared cleanup. pvsdk_done
		/// becomes true only after all three calls succeed. For example, if set_parameter fails,
		/// the method is "set requred palm template parameters" with its code, and Uninit releases
		/// the handle that was just loaded.
		/// </summary>
		bool Init()
		{
			if (pvsdk_handle == IntPtr.Zero)
			{
				try
				{
					bool pvsdk_done = false;
					do
					{
						pvsdk_method = "load palm vein SDK";
						pvsdk_error = (int)PalmVeinSdk.NativeMethods.ERROR_CODE.PSDK_ERROR_OK;

						pvsdk_error = PalmVeinSdk.NativeMethods.pbpvssdk5_init_library(out pvsdk_handle);

						// This label is set after init_library has already returned, so a failure
						// of that call is reported under this label.
						pvsdk_method = "initialize palm template scanning library";

						if (pvsdk_error != (int)PalmVeinSdk.NativeMethods.ERROR_CODE.PSDK_ERROR_OK || pvsdk_handle == IntPtr.Zero)
						{
							break; // pvsdk_done no set
						}

						pvsdk_method = "set requred palm template parameters";
						pvsdk_error = PalmVeinSdk.NativeMethods.pbpvssdk5_set_parameter(pvsdk_handle, PalmVeinSdk.NativeMethods.PBPVS_SET_PARAMETER_TYPE.PBPVS_SET_PARAM_USER_REGISTER, PalmVeinSdk.NativeMethods.PBPVS_SET_PARAMETER_TYPE.PBPVS_SET_PARAM_TEMPLATE_EX);
						if (pvsdk_error != (int)PalmVeinSdk.NativeMethods.ERROR_CODE.PSDK_ERROR_OK)
						{
							break; // pvsdk_done no set
						}

						pvsdk_method = "initialize palm template scanner";
						pvsdk_error = PalmVeinSdk.NativeMethods.pbpvssdk5_init_scanners(pvsdk_handle);
						if (pvsdk_error != (int)PalmVeinSdk.NativeMethods.ERROR_CODE.PSDK_ERROR_OK)
						{
							break; // pvsdk_done no set
						}

						pvsdk_done = true;
					} while (false);

					if (!pvsdk_done)
					{
						Uninit();
						return false;
					}
				}
				catch (Exception e)
				{
					Utils.Logger.Instance.TraceException(e, "Cannot initialize palm vein reader. " + GetErrorDescription());
					// An exception partway through also releases any handle already obtained, so a
					// later Init starts again from zero.
					Uninit();
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// The handle is zeroed after the call, so repeated calls do nothing and Started reports
		/// false.
		/// </summary>
		void Uninit()
		{
			if (pvsdk_handle != IntPtr.Zero)
			{
				Thread.Sleep(50);
				PalmVeinSdk.NativeMethods.pbpvssdk5_uninit(out pvsdk_handle);
				pvsdk_handle = IntPtr.Zero;
				Thread.Sleep(50);
			}
		}

		public bool IsPresent()
		{
			return Init(); // not start actually
		}

		public bool Started()
		{
			// This turns true as soon as Init succeeds, which includes an IsPresent call with no
			// enrolling thread.
			return (pvsdk_handle != IntPtr.Zero);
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

			// Init must succeed first, because Enroll uses the handle without checking it.
			enrolling_thread = new Thread(()=>Enroll());
			enrolling_thread.Start(); // async start
			return true;
		}

		private void Enroll()
		{
			Console.WriteLine("enrolling...");

			var pt = new PalmVeinSdk.NativeMethods.BSSDK_TEMPLATE_DATA();

			pvsdk_method = "enroll palm template";
			pvsdk_error = PalmVeinSdk.NativeMethods.pbpvssdk5_enroll(pvsdk_handle, ref pt);
			// Only a successful enroll raises the event. On failure nothing is raised, and the
			// code stays available through GetErrorDescription.
			if (pvsdk_error == (int)PalmVeinSdk.NativeMethods.ERROR_CODE.PSDK_ERROR_OK)
			{
				Console.WriteLine("palm template quality = {0}, size={1}", pt.quality, pt.data.Length);
				var p = new BiometricIdentification.BiometricIdentifier
				{
					Data = System.Convert.ToBase64String(pt.data),
					Quality = pt.quality,
					BiometricType = BiometricIdentification.BiometricIdentifier.BiometricTypePalmVein
				};
				// Handlers run on the enrolling thread, not on the thread that called Start.
				OnPalmVeinAcquired(p);
			}
		}

		public void Stop()
		{
			// The cancel lets the blocking enroll return so Join can finish. Uninit runs after
			// Join so the handle is not released while enroll still uses it.
			if (enrolling_thread != null && enrolling_thread.IsAlive) // already started
			{
				lock (this)
				{
					if (enrolling_thread != null && enrolling_thread.IsAlive)
					{
						PalmVeinSdk.NativeMethods.pbpvssdk5_cancel(pvsdk_handle);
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
		/// disposedValue makes later calls do nothing. When disposing is false nothing is stopped
		/// here, because the finalizer calls Stop itself.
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
