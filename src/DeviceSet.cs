using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LEDController
{
    /// <summary>
    /// Controller models known to the program
    /// </summary>
    public class DeviceSet
    {
        public DeviceSet(DeviceInfo[] devices)
        {
            AvailableDevices = devices;
        }

        public IEnumerable<DeviceInfo> AvailableDevices { get; private set; }
    }

    /// <summary>
    /// One controller model
    /// </summary>
    public class DeviceInfo
    {
        // Firmware is looked up on first use and then kept: the patch code reads Data many times.
        private readonly Lazy<DeviceFirmware> firmware;

        public DeviceInfo(int id, string name, int channelsCount, PatchingProtocol patchingProtocol)
        {
            Id = id;
            Name = name;
            ChannelsCount = channelsCount;
            PatchingProtocol = patchingProtocol;
            firmware = new Lazy<DeviceFirmware>(() => DeviceFirmware.FindNewest(id));
        }

        /// <summary>
        /// Model number (the major part of the firmware version)
        /// </summary>
        public int Id { get; private set; }

        public string Name { get; private set; }

        public int ChannelsCount { get; private set; }

        public PatchingProtocol PatchingProtocol { get; private set; }

        /// <summary>
        /// Newest firmware file for this model, or null when there is none
        /// </summary>
        public DeviceFirmware Firmware
        {
            get { return firmware.Value; }
        }
    }

    /// <summary>
    /// A firmware file Firmware/&lt;Id&gt;_&lt;Version&gt;.bin
    /// </summary>
    public class DeviceFirmware
    {
        public DeviceFirmware(int version, byte[] data)
        {
            Version = version;
            Data = data;
        }

        /// <summary>
        /// Minor part of the firmware version
        /// </summary>
        public int Version { get; private set; }

        public byte[] Data { get; private set; }

        /// <summary>
        /// Newest firmware of model <paramref name="id"/> in Firmware/ beside the program, or null.
        /// </summary>
        internal static DeviceFirmware FindNewest(int id)
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Firmware");
            if (!Directory.Exists(folder))
                return null;

            var prefix = id.ToString(CultureInfo.InvariantCulture) + "_";
            string bestPath = null;
            int bestVersion = -1;
            foreach (var path in Directory.GetFiles(folder))
            {
                if (!string.Equals(Path.GetExtension(path), ".bin", StringComparison.OrdinalIgnoreCase))
                    continue;
                var name = Path.GetFileNameWithoutExtension(path);
                if (!name.StartsWith(prefix, StringComparison.Ordinal))
                    continue;
                int version;
                // NumberStyles.None: digits only, so "5_-1" or "5_ 2" are not versions.
                if (!int.TryParse(name.Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out version))
                    continue;
                if (version > bestVersion)
                {
                    bestVersion = version;
                    bestPath = path;
                }
            }
            return bestPath == null ? null : new DeviceFirmware(bestVersion, File.ReadAllBytes(bestPath));
        }
    }
}
