/*
 * Declares the entry points of the native pcdMagicLib.dll decoder, all with the C calling
 * convention. pcdDecode_Create returns a handle that every other call takes. pcdProcessor creates
 * one handle, parses a file, reads size, pixels, metadata and error text through it, and deletes
 * it in its finalizer.
 */
using System.Text;
using System.Runtime.InteropServices;
using System.Windows;
using System;
using System.Windows.Controls;

namespace pcdMagic
{
    class pcdDecodeWrap
    {
        /// <summary>
        /// Returns an opaque native handle; pcdProcessor keeps it for its whole life and passes it
        /// to each other call here.
        /// </summary>
        [DllImport(@"pcdMagicLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr pcdDecode_Create();

        [DllImport(@"pcdMagicLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void pcdDecode_Delete(IntPtr theDecoder);

        /// <summary>
        /// The result is marshalled as a one-byte bool and both paths as UTF-16 strings;
        /// pcdProcessor passes null for ipe_file when no INFO.IC file sits beside the image.
        /// </summary>
        [DllImport(@"pcdMagicLib.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool parseFile_dll(
            IntPtr theDecoder,
            [MarshalAs(UnmanagedType.LPWStr)]
            string in_file, [MarshalAs(UnmanagedType.LPWStr)] string ipe_file,
            uint sNum);

        [DllImport(@"pcdMagicLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void postParse_dll(IntPtr theDecoder);

        [DllImport(@"pcdMagicLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int getWidth_dll(IntPtr theDecoder);

        [DllImport(@"pcdMagicLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int getHeight_dll(IntPtr theDecoder);

        [DllImport(@"pcdMagicLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int getColorSpace_dll(IntPtr theDecoder);

        [DllImport(@"pcdMagicLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void setInterpolation_dll(IntPtr theDecoder, int value);

        [DllImport(@"pcdMagicLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void setColorSpace_dll(IntPtr theDecoder, int value);

        [DllImport(@"pcdMagicLib.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static extern String getErrorString_dll(IntPtr theDecoder);

        /// <summary>
        /// Writes into a caller-supplied builder; pcdProcessor gives it a capacity of 256
        /// characters.
        /// </summary>
        [DllImport(@"pcdMagicLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void copyErrorString_dll(IntPtr theDecoder, [In, Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder description);

        /// <summary>
        /// The caller allocates the array; pcdProcessor sizes it as width × height × 3 bytes before
        /// calling.
        /// </summary>
        [DllImport(@"pcdMagicLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void populateUInt8RGBBuffers_dll(IntPtr theDecoder, [In, Out] byte[] theData);

        [DllImport(@"pcdMagicLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void populateUInt8RGBABuffers_dll(IntPtr theDecoder, [In, Out] byte[] theData);

        /// <summary>
        /// Fills both builders for the entry chosen by select; metaDataList asks for entries 0 to
        /// 19, each with builders of 256 characters.
        /// </summary>
        [DllImport(@"pcdMagicLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void getMetadata_dll(IntPtr theDecoder, int select, [In, Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder description, [In, Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder value);

        /// <summary>
        /// pcdProcessor reads the result as whole seconds when it builds the date-taken metadata.
        /// </summary>
        [DllImport(@"pcdMagicLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint digitisationTime_dll(IntPtr theDecoder);
    }


}
