/*
 * The tests check the firmware lookup, the packet building and the USBdevice commands.
 * DeviceInfo.Firmware picks the highest-numbered "<model id>_<number>.bin" file in the Firmware
 * folder. FirmwareLoader splits its data into numbered 1028-byte packets. USBdevice is run against
 * a native library that plays the part of the controller. Each USBdevice test opens the device in
 * the constructor and closes it in Dispose. xUnit builds a new class instance for every test, so
 * each test starts with a freshly opened device.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace LEDController.Tests
{
    public class FirmwareTests
    {
        /// <summary>
        /// DeviceInfo.Firmware reads from this folder beside the test binaries, so each test writes
        /// only the files it needs here.
        /// </summary>
        private static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Firmware");

        // Writes the files into Firmware/ beside the tests and removes them (and a folder it made) after.
        private static void WithFirmwareFiles(Action test, params Tuple<string, byte[]>[] files)
        {
            bool made = !Directory.Exists(Folder);
            Directory.CreateDirectory(Folder);
            try
            {
                foreach (var f in files)
                    File.WriteAllBytes(Path.Combine(Folder, f.Item1), f.Item2);
                test();
            }
            finally
            {
                foreach (var f in files)
                    File.Delete(Path.Combine(Folder, f.Item1));
                if (made)
                    Directory.Delete(Folder);
            }
        }

        /// <summary>
        /// Only the id matters to these tests; it chooses which "&lt;id&gt;_" file names count as
        /// candidates.
        /// </summary>
        private static DeviceInfo Model(int id)
        {
            return new DeviceInfo(id, "Test", 8, PatchingProtocol.RunlineSTM32);
        }

        [Fact]
        public void NewestFirmwareFileWins()
        {
            WithFirmwareFiles(() =>
            {
                // Only 250_2, 250_10 and 250_9 are candidates. The ".bak" file, the non-numeric
                // "x" and the "2500_" prefix are skipped. Version 10 beats 9, so the numbers are
                // compared as integers, not as text.
                var firmware = Model(250).Firmware;
                Assert.Equal(10, firmware.Version);
                Assert.Equal(new byte[] { 10, 10 }, firmware.Data);
            },
            Tuple.Create("250_2.bin", new byte[] { 2 }),
            Tuple.Create("250_10.bin", new byte[] { 10, 10 }),
            Tuple.Create("250_9.bin", new byte[] { 9 }),
            Tuple.Create("250_11.bak", new byte[] { 11 }),
            Tuple.Create("250_x.bin", new byte[] { 1 }),
            Tuple.Create("2500_99.bin", new byte[] { 99 }));
        }

        [Fact]
        public void NoFirmwareFileGivesNull()
        {
            // The folder-less case can only be checked when no Firmware folder is left over from
            // elsewhere.
            if (!Directory.Exists(Folder))
                Assert.Null(Model(251).Firmware);
            // A file for model 252 does not match model 251, so the folder is not empty and the
            // result is still null.
            WithFirmwareFiles(() => Assert.Null(Model(251).Firmware), Tuple.Create("252_3.bin", new byte[] { 3 }));
        }

        [Fact]
        public void PacketsAreNumberedFromOneAndPaddedWithFF()
        {
            // 2500 bytes split into 1024-byte chunks of 1024, 1024 and 452. Each packet has a
            // 4-byte header: a 16-bit packet number starting at 1, then the 16-bit total, 3. Each
            // packet is 1028 bytes long, and the last one is padded with 572 bytes of 0xFF.
            var data = Enumerable.Range(0, 2500).Select(i => (byte)(i % 251)).ToArray();
            var packets = new FirmwareLoader { Data = data }.CreatePackets_Variant1610().ToList();

            Assert.Equal(3, packets.Count);
            for (int n = 0; n < 3; n++)
            {
                Assert.Equal(1028, packets[n].Length);
                Assert.Equal(new byte[] { 0, (byte)(n + 1), 0, 3 }, packets[n].Take(4).ToArray());
            }
            Assert.Equal(data.Skip(2048), packets[2].Skip(4).Take(452));
            Assert.All(packets[2].Skip(4 + 452), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void PacketHeaderIsBigEndian()
        {
            // 300 KiB gives 300 packets. Packet index 255 carries number 256, which is 0x0100 and
            // gives the bytes 1, 0. The total 300 is 0x012C and gives the bytes 1, 44. Empty data
            // yields no packets.
            var packets = new FirmwareLoader { Data = new byte[300 * 1024] }.CreatePackets_Variant1610().ToList();
            Assert.Equal(new byte[] { 1, 0, 1, 44 }, packets[255].Take(4).ToArray());
            Assert.Empty(new FirmwareLoader { Data = new byte[0] }.CreatePackets_Variant1610());
        }
    }

    /// <summary>
    /// Runs against stubs/SiUSBXp (libSiUSBXp.so beside the tests or on LD_LIBRARY_PATH), default model 5.
    /// </summary>
    public class USBdeviceTests : IDisposable
    {
        private readonly USBdevice device = new USBdevice();

        public USBdeviceTests()
        {
            device.open();
        }

        public void Dispose()
        {
            device.close();
        }

        /// <summary>
        /// Reads one byte at a time until a carriage return. If the queue empties first, it returns
        /// the partial text after a "timeout: " prefix, so a failed assertion shows what arrived.
        /// </summary>
        private string ReadLine()
        {
            var text = new StringBuilder();
            while (device.checkRXQueue() > 0)
            {
                var c = (char)device.getFromDevice(1)[0];
                if (c == '\r')
                    return text.ToString();
                text.Append(c);
            }
            return "timeout: " + text;
        }

        /// <summary>
        /// Adds the bytes and wraps any carry past 255 back in by subtracting 255. For example, 200
        /// + 100 = 300 becomes 45.
        /// </summary>
        private static byte EndAroundSum(byte[] bytes, int count)
        {
            int sum = 0;
            for (int i = 0; i < count; i++)
            {
                sum += bytes[i];
                if (sum > 255)
                    sum -= 255;
            }
            return (byte)sum;
        }

        [Fact]
        public void OpensTheControllerWithItsVidAndPid()
        {
            Assert.True(device.isConnected);
            Assert.Equal(1, device.getDevices());
            Assert.Equal("10c4", device.getVID());
            Assert.Equal("ea61", device.getPID());
            device.setBaudRate(250000);
            device.close();
            Assert.False(device.isConnected);
            // Once the device is closed, sending a command throws.
            Assert.Throws<Exception>(() => device.SendCommand("_getversion"));
        }

        [Fact]
        public void GetVersionRoundTripAndFlush()
        {
            device.SendCommand("_getversion");
            // The 9 bytes waiting are "soft:5.1" (8 characters) plus the closing carriage return.
            Assert.Equal(9u, device.checkRXQueue());
            Assert.Equal("soft:5.1", ReadLine());

            device.SendCommand("_getnumber");
            device.Flush();
            Assert.Equal(0u, device.checkRXQueue());
        }

        [Fact]
        public void SetDataTakesControlPackAndDataPacket()
        {
            device.SendCommand("_setdata");
            // The first four bytes are summed into the fifth. The fourth byte, 24, equals the data
            // count of the packet that follows.
            var control = new byte[] { 3, 0, 0, 24, 0 };
            control[4] = EndAroundSum(control, 4);
            device.SendToDevice(control);
            Assert.Equal("Ok", ReadLine());

            // The packet layout is a count byte (24), the 24 data bytes 201..224, then the
            // end-around sum of the first 25 bytes.
            var packet = new byte[26];
            packet[0] = 24;
            for (int i = 1; i <= 24; i++)
                packet[i] = (byte)(200 + i);
            packet[25] = EndAroundSum(packet, 25);
            device.SendToDevice(packet);
            Assert.Equal("Ok", ReadLine());

            // All 24 bytes came, so text commands work again.
            device.SendCommand("_getnumber");
            Assert.Equal("0", ReadLine());
        }

        [Fact]
        public void Stm32BootloaderTakesFirmwarePackets()
        {
            device.SendCommand("_reset");
            // The baud rate is switched before the reply is read, because the bootloader's
            // "RWW_STM" is read at the new rate.
            device.setBaudRate(576000);
            Assert.Equal("RWW_STM", ReadLine());
            device.SendCommand("write");
            Assert.Equal("Ok wr", ReadLine());

            // 2100 bytes gives three packets holding 1024, 1024 and 52 data bytes. The bootloader
            // answers "Ok next" to the first two and "Ok end" to the last, after which version
            // queries work again.
            var packets = new FirmwareLoader { Data = new byte[2100] }.CreatePackets_Variant1610().ToList();
            device.SendToDevice(packets[0]);
            Assert.Equal("Ok next", ReadLine());
            device.SendToDevice(packets[1]);
            Assert.Equal("Ok next", ReadLine());
            device.SendToDevice(packets[2]);
            Assert.Equal("Ok end", ReadLine());

            device.SendCommand("_getversion");
            Assert.Equal("soft:5.1", ReadLine());
        }
    }
}
