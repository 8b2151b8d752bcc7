/*
 * Wraps the native palm-vein library. Raw P/Invoke entry points cover setup, scanner
 * initialisation, callbacks, image size, template size and cancelling, while managed wrappers
 * handle enrolment, parameter setting and identification. Each wrapper copies template bytes from
 * the managed BSSDK_TEMPLATE_DATA class into unmanaged HGlobal blocks referenced by
 * TemplateDataPrivate, then calls the native function. It copies any results back and frees every
 * block in a finally. For identification, the database becomes a contiguous TemplateDataPrivate
 * array passed by its first element, so native code sees db.Count entries in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace BioSmart.PalmVeinSdk
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Codes delivered to the state callback; unlike the fingerprint codes, they run
        /// consecutively from 4096 rather than as single bits.
        /// </summary>
        public enum PalmVeinMessages
        {
            PVSDK5_Unknown = 0,
            PVSDK5_NoHands = 4096,
            PVSDK5_BadImage = 4097,
            PVSDK5_DontMove = 4098,
            PVSDK5_LessInfo = 4099,
            PVSDK5_PalmMoveRight = 4100,
            PVSDK5_PalmMoveLeft = 4101,
            PVSDK5_PalmMoveDown = 4102,
            PVSDK5_PalmMoveUp = 4103,
            PVSDK5_PalmMoveFar = 4104,
            PVSDK5_PalmMoveNear = 4105,
            PVSDK5_Capturing = 4106,
            PVSDK5_PalmRound = 4107,
            PVSDK5_PalmPitchUp = 4108,
            PVSDK5_PalmPitchDown = 4109,
            PVSDK5_PalmRollLeft = 4110,
            PVSDK5_PalmRollRight = 4111,
            PVSDK5_PalmYawRight = 4112,
            PVSDK5_PalmYawLeft = 4113,
            PVSDK5_PhaseEnd = 4114,
            PVSDK5_Finished = 4115,
            PVSDK5_EnrollError = 4116,
            PVSDK5_SenseError = 4117,
            PVSDK5_MatchError = 4118,
            PVSDK5_EnrollCancelled = 4119,
            PVSDK5_SenseCancelled = 4120,
            PVSDK5_MatchCancelled = 4121,
            PVSDK5_CaptureError = 4122,
            PVSDK5_CaptureCancelled = 4123,
            PVSDK5_PalmMoveUpLeft = 4124,
            PVSDK5_PalmMoveUpRight = 4125,
            PVSDK5_PalmMoveDownLeft = 4126,
            PVSDK5_PalmMoveDownRight = 4127,
            PVSDK5_PalmThumbConnected = 4128,
            PVSDK5_PalmTurn = 4129,
            PVSDK5_LowQuality = 4130,
            PVSDK5_UnsetYourHand = 4131,
            PVSDK5_WrongPalm = 4132,
            PVSDK5_LiftPalmOverStand = 4133,
            PVSDK5_MoveUpCheckError = 4134,
            PVSDK5_ModeUseStand = 4135,
            PVSDK5_ModeNoStand = 4136,
        };
        
        public const int PBPVSSDK5_ENROLL_TRY_COUNT = 0x0001;
        public const int PBPVSSDK5_MATCHING_LEVEL = 0x0002;
        public const int PBPVSSDK5_USE_STAND = 0x0004;
        public const int PBPVSSDK5_USE_HW_ANTIFAKE = 0x0008;
        public const int PBPVSSDK5_USE_PRESELECT_MATCH = 0x0010;

        /// <summary>
        /// Results of the native calls.
        /// </summary>
        public enum ERROR_CODE
        {
            PSDK_ERROR_OK = 0,
        };

        /// <summary>
        /// The parameter that selects what an enrolment registers, and its extended-template
        /// value. Int constants, so pbpvssdk5_set_parameter takes them as they are.
        /// </summary>
        public static class PBPVS_SET_PARAMETER_TYPE
        {
            public const int PBPVS_SET_PARAM_USER_REGISTER = 0x0020;
            public const int PBPVS_SET_PARAM_TEMPLATE_EX = 0x0001;
        }

        /// <summary>
        /// Ordered from HIGHEST at 0 down to LOWEST_2 at 5, one step per level.
        /// </summary>
        public const int MATCHING_LEVEL_HIGHEST = 0;
        public const int MATCHING_LEVEL_HIGH = 1;
        public const int MATCHING_LEVEL_NORMAL = 2;
        public const int MATCHING_LEVEL_LOW = 3;
        public const int MATCHING_LEVEL_LOWEST = 4;
        public const int MATCHING_LEVEL_LOWEST_2 = 5;
        
        /// <summary>
        /// A delegate passed as a function pointer is not kept alive by native code; the caller
        /// must keep a reference while the library may still invoke it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void biosmartsdk5_image_callback_func(IntPtr ctx, IntPtr ptr, UInt32 length);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void biosmartsdk5_shift_callback_func(IntPtr ctx, IntPtr data);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void biosmartsdk5_state_callback_func(IntPtr ctx, UInt32 message);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void biosmartsdk5_distance_callback_func(IntPtr ctx, int distance);

        [DllImport("palmveinsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int pbpvssdk5_init_library(out IntPtr handle);

        [DllImport("palmveinsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int pbpvssdk5_init_scanners(IntPtr handle);

        [DllImport("palmveinsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int pbpvssdk5_uninit(out IntPtr handle);

        [DllImport("palmveinsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void pbpvssdk5_set_image_callback(IntPtr handle, IntPtr ctx, [MarshalAs(UnmanagedType.FunctionPtr)] biosmartsdk5_image_callback_func callback);

        [DllImport("palmveinsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void pbpvssdk5_set_state_callback(IntPtr handle, IntPtr ctx, [MarshalAs(UnmanagedType.FunctionPtr)] biosmartsdk5_state_callback_func callback);

        [DllImport("palmveinsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int pbpvssdk5_image_width(IntPtr handle);

        [DllImport("palmveinsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int pbpvssdk5_image_height(IntPtr handle);

        [DllImport("palmveinsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int pbpvssdk5_template_size();

        [DllImport("palmveinsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int pbpvssdk5_enroll(IntPtr handle, IntPtr templ);

        /// <summary>
        /// Takes the template structure by reference, so the native side can fill its quality and
        /// buffer through it; the enroll wrapper below calls it.
        /// </summary>
        [DllImport("palmveinsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int pbpvssdk5_enroll_palm(IntPtr handle, ref TemplateDataPrivate t);

        [DllImport("palmveinsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int pbpvssdk5_cancel(IntPtr handle);

        [DllImport("palmveinsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int pbpvssdk5_set_parameter(IntPtr handle, int id, IntPtr value);

        /// <summary>
        /// templs is declared as a single ref element. The wrappers pass the first array entry,
        /// which gives native code the address of a contiguous array because TemplateDataPrivate
        /// holds only blittable fields.
        /// </summary>
        [DllImport("palmveinsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int pbpvssdk5_identify(IntPtr handle, ref TemplateDataPrivate t, ref TemplateDataPrivate templs, Int32 templs_size, ref Int32 index);

        [DllImport("palmveinsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int pbpvssdk5_identify_dist(IntPtr handle, ref TemplateDataPrivate t, ref TemplateDataPrivate templs, Int32 templs_size, ref Int32 index, ref Int32 distance);

        [DllImport("palmveinsdk5.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int pbpvssdk5_identify_candidates(IntPtr handle, ref TemplateDataPrivate t, ref TemplateDataPrivate templs, int templs_size, IntPtr candidates, int max_count, ref int count);

        /// <summary>
        /// Reference type whose constructor leaves data null. Enrolment fills it, and the identify
        /// wrappers read data.Length, so data must be set before either identify call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public class BSSDK_TEMPLATE_DATA
        {
            public UInt32 id;
            public UInt32 user_id;
            public int size;
            public int quality;
            public byte[] data;

            public BSSDK_TEMPLATE_DATA()
            {
                id = 0;
                user_id = 0;
                size = 0;
                quality = 0;
                data = null;
            }
        }

        /// <summary>
        /// Sequential layout of two ints, eight bytes per record, so Marshal.PtrToStructure can
        /// read each native candidate record into a new instance.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public class BSSDK_IDENTIFY_CANDIDATE
        {
            public int index;
            public int distance;

            public BSSDK_IDENTIFY_CANDIDATE()
            {
                index = 0;
                distance = 0;
            }
        }

        /// <summary>
        /// Unmanaged-facing template; Dispose does nothing, and the wrappers release data with
        /// FreeHGlobal.
        /// </summary>
        struct TemplateDataPrivate : IDisposable
        {
            public UInt32 id;
            public UInt32 user_id;
            public int size;
            public int quality;
            public IntPtr data;

            public void Dispose()
            {
            }
        }

        public static int pbpvssdk5_enroll(IntPtr handle, ref BSSDK_TEMPLATE_DATA templ)
        {
            // The buffer size comes from the library rather than a constant, and this same value
            // is copied back whatever the native call writes into t.size.
            int templ_size = pbpvssdk5_template_size();
            TemplateDataPrivate t = new TemplateDataPrivate() { size = templ_size, data = Marshal.AllocHGlobal(templ_size) };
            int result = 0;
            try
            {
                result = pbpvssdk5_enroll_palm(handle, ref t);
                // On a non-zero result templ is left as it was; on success the instance passed in
                // is modified in place.
                if (0 == result)
                {
                    templ.quality = t.quality;
                    templ.size = templ_size;
                    templ.data = new byte[templ_size];
                    Marshal.Copy(t.data, templ.data, 0, templ_size);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(t.data);
            }
            return result;
        }

        public static int pbpvssdk5_set_parameter(IntPtr handle, int id, int value)
        {
            // The int becomes four bytes in machine byte order, e.g. 2 gives 02 00 00 00 on
            // little-endian hardware, and the native call receives a pointer to them.
            byte[] val = BitConverter.GetBytes(value);
            IntPtr ptr_val = Marshal.AllocHGlobal(val.Count());
            Marshal.Copy(val, 0, ptr_val, val.Count());
            int result = 0;
            try
            {
                result = pbpvssdk5_set_parameter(handle, id, ptr_val);
            }
            finally
            {
                // The block is freed once the call returns, so the value it points to is valid
                // only during the call.
                Marshal.FreeHGlobal(ptr_val);
            }

            return result;
        }

        public static int pbpvssdk5_identify(IntPtr handle, BSSDK_TEMPLATE_DATA templ, List<BSSDK_TEMPLATE_DATA> db, ref int index)
        {
            // The distance starts at -1 and is discarded; only the result code and index reach the
            // caller.
            int distance = -1;
            return pbpvssdk5_identify_dist(handle, templ, db, ref index, ref distance);
        }

        public static int pbpvssdk5_identify_dist(IntPtr handle, BSSDK_TEMPLATE_DATA templ, List<BSSDK_TEMPLATE_DATA> db, ref int index, ref int distance)
        {
            // Only user_id, size and data are copied, so id and quality stay zero; size is taken
            // from the array length, not from the template's size field.
            TemplateDataPrivate t = new TemplateDataPrivate() { user_id = templ.user_id, size = templ.data.Length, data = Marshal.AllocHGlobal(templ.data.Length)};
            Marshal.Copy(templ.data, 0, t.data, templ.data.Length);
            TemplateDataPrivate[] templs = new TemplateDataPrivate[db.Count()];
            // One HGlobal block per database entry, in list order; each db[i].data must be
            // non-null.
            for (int i = 0; i < db.Count(); ++i)
            {
                templs[i].user_id = db[i].user_id;
                templs[i].size = db[i].data.Length;
                templs[i].data = Marshal.AllocHGlobal(db[i].data.Length);
                Marshal.Copy(db[i].data, 0, templs[i].data, db[i].data.Length);
            }

            int result = 0;
            try
            {
                // With an empty db, templs[0] throws IndexOutOfRangeException inside the try, and
                // the finally still frees the probe buffer. index and distance come back through
                // ref from the native call.
                result = pbpvssdk5_identify_dist(handle, ref t, ref templs[0], db.Count(), ref index, ref distance);
            }
            finally
            {
                Marshal.FreeHGlobal(t.data);
                // Frees each database buffer allocated above, one for one with the allocation
                // loop.
                for (int i = 0; i < db.Count(); ++i)
                {
                    Marshal.FreeHGlobal(templs[i].data);
                }
            }
            return result;
        }

        public static int pbpvssdk5_identify_candidates(IntPtr handle, BSSDK_TEMPLATE_DATA templ, List<BSSDK_TEMPLATE_DATA> db, ref List<BSSDK_IDENTIFY_CANDIDATE> candidates, int max_count)
        {
            TemplateDataPrivate t = new TemplateDataPrivate() { user_id = templ.user_id, size = templ.data.Length, data = Marshal.AllocHGlobal(templ.data.Length) };
            Marshal.Copy(templ.data, 0, t.data, templ.data.Length);
            TemplateDataPrivate[] templs = new TemplateDataPrivate[db.Count()];
            for (int i = 0; i < db.Count(); ++i)
            {
                templs[i].user_id = db[i].user_id;
                templs[i].size = db[i].data.Length;
                templs[i].data = Marshal.AllocHGlobal(db[i].data.Length);
                Marshal.Copy(db[i].data, 0, templs[i].data, db[i].data.Length);
            }

            // Room for max_count candidate records; at eight bytes each, a max_count of 5 reserves
            // 40 bytes.
            IntPtr ptr_candidates = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK_IDENTIFY_CANDIDATE)) * max_count);
            int result = 0;
            int count = 0;
            try
            {
                // Candidates are read after the call whatever the result; count starts at 0, so
                // nothing is added unless the native call sets it.
                result = pbpvssdk5_identify_candidates(handle, ref t, ref templs[0], db.Count(), ptr_candidates, max_count, ref count);
                IntPtr next = ptr_candidates;
                // Reads count records one after another, advancing by the record size, and appends
                // each. candidates must be non-null and is not cleared first, so earlier entries
                // remain.
                for (int i = 0; i < count; ++i)
                {
                    BSSDK_IDENTIFY_CANDIDATE candidate = (BSSDK_IDENTIFY_CANDIDATE)Marshal.PtrToStructure(next, typeof(BSSDK_IDENTIFY_CANDIDATE));
                    candidates.Add(candidate);
                    next += Marshal.SizeOf(typeof(BSSDK_IDENTIFY_CANDIDATE));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(t.data);
                Marshal.FreeHGlobal(ptr_candidates);
                for (int i = 0; i < db.Count(); ++i)
                {
                    Marshal.FreeHGlobal(templs[i].data);
                }
            }
            return result;
        }

    }
}
