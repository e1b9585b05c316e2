using System;
using System.Runtime.InteropServices;
using System.Text;

namespace LEDController
{
    /// <summary>
    /// The controller reached through the Silicon Labs USBXpress driver (SiUSBXp.dll).
    /// Only device 0 is used.
    /// </summary>
    public class USBdevice
    {
        #region SiUSBXp.dll
        private const string DllName = "SiUSBXp.dll";
        private const int SI_SUCCESS = 0;
        private const uint SI_RETURN_VID = 3;
        private const uint SI_RETURN_PID = 4;
        private const int MaxStringLength = 256;
        // Largest block handed to one SI_Write call.
        private const int MaxWriteBlock = 4096;

        [DllImport(DllName)]
        private static extern int SI_GetNumDevices(ref uint numDevices);

        [DllImport(DllName)]
        private static extern int SI_GetProductString(uint deviceNum, byte[] buffer, uint options);

        [DllImport(DllName)]
        private static extern int SI_Open(uint deviceNum, ref IntPtr handle);

        [DllImport(DllName)]
        private static extern int SI_Close(IntPtr handle);

        [DllImport(DllName)]
        private static extern int SI_Read(IntPtr handle, byte[] buffer, uint bytesToRead, ref uint bytesReturned, IntPtr overlapped);

        [DllImport(DllName)]
        private static extern int SI_Write(IntPtr handle, byte[] buffer, uint bytesToWrite, ref uint bytesWritten, IntPtr overlapped);

        [DllImport(DllName)]
        private static extern int SI_CheckRXQueue(IntPtr handle, ref uint numBytesInQueue, ref uint queueStatus);

        [DllImport(DllName)]
        private static extern int SI_SetBaudRate(IntPtr handle, uint baudRate);

        [DllImport(DllName)]
        private static extern int SI_FlushBuffers(IntPtr handle, byte flushTransmit, byte flushReceive);

        [DllImport(DllName)]
        private static extern int SI_GetDriverVersion(ref uint high, ref uint low);
        #endregion

        private const uint DeviceNum = 0;
        private IntPtr handle = IntPtr.Zero;

        /// <summary>
        /// The device is open. The caller also clears it when the device is unplugged.
        /// </summary>
        public bool isConnected { get; set; }

        /// <summary>
        /// Number of USBXpress devices present; 0 also when the driver cannot be reached.
        /// </summary>
        public int getDevices()
        {
            try
            {
                return (int)NumDevices();
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Opens device 0 if one is present; isConnected tells whether it did.
        /// </summary>
        public void open()
        {
            // A handle left from an unplugged device is dropped first, or the new open would fail.
            if (handle != IntPtr.Zero)
            {
                SI_Close(handle);
                handle = IntPtr.Zero;
            }
            isConnected = false;
            if (NumDevices() == 0)
                return;
            IntPtr h = IntPtr.Zero;
            Check(Call(() => SI_Open(DeviceNum, ref h)), "открытие устройства");
            handle = h;
            isConnected = true;
        }

        public void close()
        {
            var h = handle;
            handle = IntPtr.Zero;
            isConnected = false;
            if (h != IntPtr.Zero)
                Check(SI_Close(h), "закрытие устройства");
        }

        public string getVID()
        {
            return GetProductString(SI_RETURN_VID);
        }

        public string getPID()
        {
            return GetProductString(SI_RETURN_PID);
        }

        public void setBaudRate(uint baudRate)
        {
            Check(SI_SetBaudRate(OpenHandle(), baudRate), "установка скорости");
        }

        /// <summary>
        /// Sends an ASCII text command ended with "\r"
        /// </summary>
        public void SendCommand(string cmd)
        {
            SendToDevice(Encoding.ASCII.GetBytes(cmd + "\r"));
        }

        public void SendToDevice(byte[] data)
        {
            var h = OpenHandle();
            int offset = 0;
            while (offset < data.Length)
            {
                var block = new byte[Math.Min(MaxWriteBlock, data.Length - offset)];
                Buffer.BlockCopy(data, offset, block, 0, block.Length);
                uint written = 0;
                Check(SI_Write(h, block, (uint)block.Length, ref written, IntPtr.Zero), "запись в устройство");
                if (written == 0)
                    throw new Exception("Устройство не принимает данные.");
                offset += (int)written;
            }
        }

        /// <summary>
        /// Number of bytes waiting to be read
        /// </summary>
        public uint checkRXQueue()
        {
            uint count = 0;
            uint status = 0;
            Check(SI_CheckRXQueue(OpenHandle(), ref count, ref status), "чтение очереди");
            return count;
        }

        /// <summary>
        /// Reads up to count bytes and returns those read
        /// </summary>
        public byte[] getFromDevice(uint count)
        {
            var h = OpenHandle();
            if (count == 0)
                return new byte[0];
            var buffer = new byte[count];
            uint read = 0;
            Check(SI_Read(h, buffer, count, ref read, IntPtr.Zero), "чтение из устройства");
            if (read < count)
                Array.Resize(ref buffer, (int)read);
            return buffer;
        }

        /// <summary>
        /// Drops whatever is waiting in both directions
        /// </summary>
        public void Flush()
        {
            Check(SI_FlushBuffers(OpenHandle(), 1, 1), "очистка буферов");
        }

        public uint getDriverVersion()
        {
            uint version = 0, low = 0;
            Check(Call(() => SI_GetDriverVersion(ref version, ref low)), "версия драйвера");
            return version;
        }

        private uint NumDevices()
        {
            uint count = 0;
            var status = Call(() => SI_GetNumDevices(ref count));
            // The driver reports "no device" as an error code, so any failure here means none.
            return status == SI_SUCCESS ? count : 0;
        }

        private string GetProductString(uint options)
        {
            var buffer = new byte[MaxStringLength];
            Check(SI_GetProductString(DeviceNum, buffer, options), "чтение описания устройства");
            int length = Array.IndexOf(buffer, (byte)0);
            return Encoding.ASCII.GetString(buffer, 0, length < 0 ? buffer.Length : length);
        }

        private IntPtr OpenHandle()
        {
            if (handle == IntPtr.Zero)
                throw new Exception("Устройство не подключено.");
            return handle;
        }

        /// <summary>
        /// Runs the first calls into the driver, telling a missing driver apart from other errors
        /// </summary>
        private static int Call(Func<int> call)
        {
            try
            {
                return call();
            }
            catch (DllNotFoundException)
            {
                throw new Exception("Не найден драйвер USBXpress (SiUSBXp.dll). Установите драйвер и перезапустите программу.");
            }
            catch (EntryPointNotFoundException)
            {
                throw new Exception("Драйвер USBXpress (SiUSBXp.dll) неподходящей версии.");
            }
        }

        private static void Check(int status, string action)
        {
            if (status != SI_SUCCESS)
                throw new Exception(string.Format("Ошибка USB ({0}): код 0x{1:X2}.", action, status));
        }
    }
}
