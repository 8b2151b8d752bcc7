/*
 * Wraps the native fingerprint library for managed callers. Raw P/Invoke entry points for library
 * setup, image size, callbacks and cancelling are exposed directly, while comparing and enrolling
 * go through managed wrappers. Those wrappers move template bytes between two forms: the managed
 * BSSDK_TEMPLATE_DATA, which holds a byte array, and the private TemplateDataPrivate, which holds
 * an unmanaged pointer. Each wrapper call allocates HGlobal memory and frees it in a finally
 * block. The handle written by fpsdk5_init_library is the first argument to the other native calls
 * here.
 */
using System;
using System.Runtime.InteropServices;

namespace BioSmart.FingerPrintSdk
{
    internal static class NativeMethods
    {
        public const int FINGERPRINT_DEFAULT_QUALITY = 85;
        public const int FINGERPRINT_PRESENT_QUALITY = 25;
        /// <summary>
        /// Byte length of the buffer that fpsdk5_enroll hands to the native enrolment, and of the
        /// array it returns; the native side writes into a block of exactly this size.
        /// </summary>
        public const int FINGERPRINT_TEMPLATE_SIZE = 384;

       
        /// <summary>
        /// Codes delivered to the state callback as a UInt32; every non-zero value is a distinct
        /// single bit.
        /// </summary>
        public enum FingerMessage
        {
            FPSDK5_Unknown = 0,
            FPSDK5_MoveLeft = 1,
            FPSDK5_MoveRight = 2,
            FPSDK5_MoveTop = 4,
            FPSDK5_MoveBottom = 8,
            FPSDK5_FingerPresent = 16,
            FPSDK5_TakeFingerOff = 32,
            FPSDK5_Finished = 64,
            FPSDK5_LowQuality = 128,
            FPSDK5_StartMatch = 256,
            FPSDK5_Error = 512,
        };

        /// <summary>
        /// A delegate passed as a function pointer is not kept alive by native code, so the caller
        /// must hold a reference for as long as the library may invoke it, or the garbage collector
        /// can reclaim it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void biosmartsdk5_image_callback_func(IntPtr ctx, IntPtr ptr, UInt32 length);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void biosmartsdk5_shift_callback_func(IntPtr ctx, IntPtr data);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void biosmartsdk5_state_callback_func(IntPtr ctx, UInt32 message);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void biosmartsdk5_distance_callback_func(IntPtr ctx, int distance);

        [DllImport("fingerprintsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int fpsdk5_init_library(out IntPtr handle);

        [DllImport("fingerprintsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int fpsdk5_uninit(out IntPtr handle);

        [DllImport("fingerprintsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int fpsdk5_image_width(IntPtr handle);

        [DllImport("fingerprintsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int fpsdk5_image_height(IntPtr handle);

        /// <summary>
        /// Managed view of a template; its byte array cannot be handed to native code as it is, so
        /// the wrappers copy it into TemplateDataPrivate.
        /// </summary>
        public struct BSSDK_TEMPLATE_DATA
        {
            public UInt32 id;
            public UInt32 user_id;
            public int size;
            public int quality;
            public byte[] data;
        }

        [DllImport("fingerprintsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern bool fpsdk5_compare(IntPtr handle, ref TemplateDataPrivate t1, ref TemplateDataPrivate t2);

        [DllImport("fingerprintsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void fpsdk5_set_image_callback(IntPtr handle, IntPtr ctx, [MarshalAs(UnmanagedType.FunctionPtr)] biosmartsdk5_image_callback_func callback);

        [DllImport("fingerprintsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void fpsdk5_set_state_callback(IntPtr handle, IntPtr ctx, [MarshalAs(UnmanagedType.FunctionPtr)] biosmartsdk5_state_callback_func callback);
        
        [DllImport("fingerprintsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int fpsdk5_enroll(IntPtr handle, IntPtr templ);

        [DllImport("fingerprintsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int fpsdk5_enroll_quality(IntPtr handle, IntPtr templ, out int quality);

        [DllImport("fingerprintsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int fpsdk5_cancel(IntPtr handle);

        /// <summary>
        /// Native-facing layout passed by reference; Dispose does nothing, so the wrappers free the
        /// data pointer themselves.
        /// </summary>
        struct TemplateDataPrivate : IDisposable
        {
            public UInt32 id;
            public int size;
            public int quality;
            public IntPtr data;

            public void Dispose()
            {
            }
        }

        public static bool fpsdk5_compare(IntPtr handle, ref BSSDK_TEMPLATE_DATA t1, ref BSSDK_TEMPLATE_DATA t2)
        {
            // Only size and data are carried into the private structures, so id and quality stay
            // zero. Each buffer is sized by data.Length, while size is copied from the managed
            // field as given.
            TemplateDataPrivate t1_private = new TemplateDataPrivate() { size = t1.size, data = Marshal.AllocHGlobal(t1.data.Length) };
            Marshal.Copy(t1.data, 0, t1_private.data, t1.data.Length);
            TemplateDataPrivate t2_private = new TemplateDataPrivate() { size = t2.size };
            bool result = false;
            try
            {
                t2_private.data = Marshal.AllocHGlobal(t2.data.Length);
                Marshal.Copy(t2.data, 0, t2_private.data, t2.data.Length);
                result = fpsdk5_compare(handle, ref t1_private, ref t2_private);
            }
            finally
            {
                // Both buffers are released whether the native compare returns or throws.
                Marshal.FreeHGlobal(t1_private.data);
                Marshal.FreeHGlobal(t2_private.data);
            }
            return result;
        }
        public static int fpsdk5_enroll(IntPtr handle, ref BSSDK_TEMPLATE_DATA templ)
        {
            // A fixed 384-byte buffer receives the template; the quality-reporting native
            // enrolment writes into it and returns the quality separately.
            IntPtr ptr = Marshal.AllocHGlobal(FINGERPRINT_TEMPLATE_SIZE);
            int result = 0;
            try
            {
                int quality;
                result = fpsdk5_enroll_quality(handle, ptr, out quality);
                // Only a zero result fills templ; on any other result its fields are left as they
                // were, and the code is returned to the caller.
                if (0 == result)
                {
                    templ.quality = quality;
                    templ.size = FINGERPRINT_TEMPLATE_SIZE;
                    templ.data = new byte[FINGERPRINT_TEMPLATE_SIZE];
                    Marshal.Copy(ptr, templ.data, 0, FINGERPRINT_TEMPLATE_SIZE);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return result;
        }
    }
}
