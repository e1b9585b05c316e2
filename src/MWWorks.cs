/*
 * Declares the save container, the command contract, and the structs and bindings for a native
 * video-reading library. MWSave bundles a view model, a byte buffer, two fieldINFO lists and grid
 * dimensions into one serializable object. fieldINFO and VIDINFO are sequential-layout structs
 * that MFD3D passes to native functions by reference or as in/out arrays, so those calls can write
 * results back into managed memory.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Threading;
using Xceed.Wpf.Toolkit;
namespace LEDController
{
    #region Main Worker

    [Serializable]
    public class MWSave
    {
        public ViewModelVideo VM;
        public byte[] DT;//видео данные
        public List<fieldINFO> FList;
        public List<fieldINFO> FI; //Инфа готовая к записи
        public int rowCount;
        public int colCount;

        /// <summary>
        /// Allocates every reference field so a new MWSave has no null members; DT starts as a
        /// one-byte array.
        /// </summary>
        public MWSave()
        {
            DT = new byte[1];
            VM = new ViewModelVideo();
            FList = new List<fieldINFO>();
            FI = new List<fieldINFO>();
        }

    }


    #region Commands

    public enum CommandType
    {
        None,
        Vid,
        TB
    }
    public interface ICommandRecord
    {
        void Apply();
        void Back();
    }

    #endregion
    #endregion

    public delegate void ReportProgressCallback(int percentage, string message);

    public struct VIDINFO
    {
        public UInt32 Width;
        public UInt32 Height;
     
        public UInt32 ActWidth;
        public UInt32 ActHeight;

        public UInt64 Duration;
        public UInt32 PARn;
        public UInt32 PARd;
        public UInt32 FPSn;
        public UInt32 FPSd;
    }

    [Serializable]
    public struct fieldINFO
    {
        /// <summary>
        /// Field order and widths (three bytes, then four 32-bit values) set the layout the native
        /// library reads and writes, so reordering them breaks marshaling.
        /// </summary>
        public Byte R;
        public Byte G;
        public Byte B;
        public UInt32 X;
        public UInt32 Y;
        public UInt32 Width;
        public UInt32 Height;
    }

    public static class MFD3D
    {
        const string DLL_PATH = @"lib/D3DSourceReader.dll";

        /// <summary>
        /// VIDINFO is passed by reference so the native call can fill it, and the file name is
        /// marshaled as a UTF-16 string.
        /// </summary>
        [DllImport(DLL_PATH)]
        public static extern int MF3DOpenFile([MarshalAs(UnmanagedType.LPWStr)] string wszFileName, [MarshalAs(UnmanagedType.Struct)] ref VIDINFO outVidInfo);

        [DllImport(DLL_PATH), SuppressUnmanagedCodeSecurity]
        public static extern int MF3DGetDataCurSample([In, Out] fieldINFO[] fields, int size, bool rgb);

        [DllImport(DLL_PATH)]
        public static extern int MF3DGetBackBufferNoRef(out IntPtr pSurface);

        [DllImport(DLL_PATH)]
        public static extern int MF3DGetFrameAtPosition(ref ulong toPosition, ref ulong actPosition, out IntPtr pSurface);

        [DllImport(DLL_PATH)]
        public static extern int MF3DGetDataFromVideo([In, Out] WorkProgressInteropNegotiator negotiator, [In, Out] fieldINFO[] fields, [In, Out] byte[] VidData, int FieldCount, int FrameCount, int FPS, bool rgb0);
    }

    public delegate bool CancellationPendingCallback();


}
