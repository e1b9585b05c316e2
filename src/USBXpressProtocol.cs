/*
 * Drives a USB-attached controller: it detects the device, reads its firmware version, line number
 * and channel binds, uploads a scenario, and rewrites its firmware. All I/O goes through the
 * `device` wrapper as text commands and byte packets. Replies are read by polling the receive
 * queue for up to 3 seconds, while Wait keeps pumping UI messages. Each exchange first calls
 * StopDMX, which is guarded by the DMX_Stopped flag, and clears that flag when done. A scenario
 * upload runs TransmitionStart, then BuildData, then ControlPack, then LOOP, in that order,
 * because each step reads state that the previous one set. Firmware patching picks the AVR or
 * STM32 path from DeviceInfo, which ReadDeviceInfo fills in.
 */
using LEDController.Properties;
using System;
using LEDController;
using System.Windows;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;

namespace LEDController
{
    class USBXpressProtocol
    {
        #region Определения для соединения 
        /// <summary>
        /// Reply strings are compared after GetResponseString strips the "\r" terminator; of these,
        /// LOOP compares against DATA_OK and ERROR_TIMEOUT_DATA.
        /// </summary>
        const string DATA_OK = "Ok";
        const string GET_NUM_OK = "NumOk";
        const string PACKET_RECEIVED_OK = "0";
        const string ERROR_TIMEOUT_DATA = "Er 1";
        const string ERROR_PACKET_LENTH = "Er 2";
        const string ERROR_CONTROL_SUMM = "Er 3";
        const string ERROR_SET_GET_DATA_LENTH = "Er 4";
        const string OUT_OF_FLASH_MEMORY = "Er 5";
        const string GET_MEMORY_COMMITION_ERROR = "Er 6";
        const string SET_DATA_COMMAND_LENTH_ERROR = "Er 7";
        const string FULL_DATA_OUT_OF_LENTH = "Er 8";
        const string WRITING_ERROR = "Er 9";
        /// <summary>
        /// The SEND_* values are the states of LOOP's TRM_STATE machine, not text sent to the
        /// device.
        /// </summary>
        const string SEND_STOP = "STOP";
        const string SEND_SET = "SET";
        const string SEND_GET_NUM = "NUM";
        const string SEND_CONTROL = "CONTROL";
        const string SEND_DATA = "DATA";
        const string SEND_ERROR = "ERROR";
        const string SEND_COMPLETED = "COMPLETED";
        #endregion

        /// <summary>
        /// Every command, packet and reply in this class passes through this wrapper.
        /// </summary>
        public USBdevice device;

        /// <summary>
        /// Both watchers are public and started in the constructor, so callers only need to attach
        /// their event handlers.
        /// </summary>
        public ManagementEventWatcher cWatcher = new ManagementEventWatcher();
        public ManagementEventWatcher rWatcher = new ManagementEventWatcher();

        /// <summary>
        /// Five-byte length header built by ControlPack and sent by LOOP before the data packets.
        /// </summary>
        private byte[] controlPack = null;
        /// <summary>
        /// Raw scenario bytes, appended after the 24-byte data frame and the 16-byte scenario
        /// header when the device is the master line.
        /// </summary>
        public byte[] SCENARY = null;
        /// <summary>
        /// True after StopDMX has sent "_stopdmx", so repeated StopDMX calls send nothing until the
        /// flag is cleared again.
        /// </summary>
        private bool DMX_Stopped = false;
        private string readingResult;
        private short scenary_loops;
        private DateTime scenary_time;
        private short channels_count;
        private short frames_count;
        private bool scenary_type;
        /// <summary>
        /// Holds a SEND_* state name; null or "" makes LOOP start again from SEND_STOP.
        /// </summary>
        private string TRM_STATE = null;
        /// <summary>
        /// Total framed byte count, which BuildData sets and ControlPack reads.
        /// </summary>
        private int main_data_lenth=0;
        private DialogWaiting progressDial;
        /// <summary>
        /// Framed packets of the form [payload length][up to 128 payload bytes][checksum], produced
        /// by BuildData.
        /// </summary>
        private List<byte[]> packetList;

        /// <summary>
        /// Номер пакета в очереди для передачи в устройство
        /// </summary>
        private int packet_send_counter = 0;

        /// <summary>
        /// Инициализация протокола usbxpress
        /// </summary>
        public USBXpressProtocol()
        {
            //Инициализируем подписку на подключение устройств
            cWatcher.Query = new WqlEventQuery()
            {
                EventClassName = "__InstanceCreationEvent",
                Condition = "TargetInstance ISA 'Win32_USBControllerDevice'",
                WithinInterval = new TimeSpan(0, 0, 2), 
            };
            // WMI polls every 2 seconds for new Win32_USBControllerDevice instances.
            cWatcher.Start();

            //Инициализируем подписку на отключения устройства
            rWatcher.Query = new WqlEventQuery()
            {
                EventClassName = "__InstanceDeletionEvent",
                Condition = "TargetInstance ISA 'Win32_USBControllerDevice'",
                WithinInterval = new TimeSpan(0, 0, 2),                
            };
            rWatcher.Start();

            device = new USBdevice();
            // Starts empty, so DataStruct writes no binds until ReadDeviceInfo fills in eight.
            ChannelBinds = new int[0];
        }

        /// <summary>
        /// Обнаружить соединённое устройство
        /// </summary>
        /// <returns></returns>
        public bool DetectDevice()
        {
            try
            {
                // Waits two seconds before opening, pumping UI messages the whole time; any
                // exception goes to a message box and the method returns false.
                Wait(2000);
                device.open();
                //Если устройство подключено и имеет нужные VID и PID
                if (device.isConnected && device.getVID() == "10c4" && device.getPID() == "ea61")
                {
                    // Switches to the 250000 baud used outside of patching and clears DMX_Stopped,
                    // so the next StopDMX really sends its command.
                    device.setBaudRate(250000);
                    DMX_Stopped = false;
                    return true;
                }
            }
            catch (Exception error)
            {
                System.Windows.MessageBox.Show(error.Message, "Ошибка во время распознования устройства", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            return false;
        }

        /// <summary>
        /// Обновление прошивки
        /// </summary>
        /// <param name="vm"></param>
        /// <returns></returns>
        public async Task<string> PatchFirmware(ViewModelVideo vm)
        {
            string result;
            // DeviceInfo must already be set by a successful ReadDeviceInfo; any protocol value
            // other than the two handled ones throws InvalidOperationException.
            switch (this.DeviceInfo.PatchingProtocol)
            {
                case PatchingProtocol.RunlineAVR:
                    result = await PatchFirmwareAVR(vm);
                    break;
                case PatchingProtocol.RunlineSTM32:
                    result = await PatchFirmwareSTM32(vm);
                    break;
                default:
                    throw new InvalidOperationException();
            }
            return result;
        }

        /// <summary>
        /// Обновление прошивки устройств на основе микроконтроллеров STM32
        /// </summary>
        /// <returns></returns>
        private async Task<string> PatchFirmwareSTM32(ViewModelVideo vm)
        {
            // The packet layout comes from FirmwareLoader, and each packet is sent as-is and must
            // be acknowledged before the next one goes out.
            var loader = new FirmwareLoader { Data = this.DeviceInfo.Firmware.Data };
            IEnumerable<byte[]> packets = loader.CreatePackets_Variant1610();
            int packet_count = packets.Count();
            var error = "";
            StopDMX();
            device.SendCommand("_reset");
            await Task.Delay(100);
            // After "_reset", the link switches to 576000 baud to talk to the reset controller;
            // the fixed delays give the controller time to answer.
            device.setBaudRate(576000);
            await Task.Delay(200);
            // The sequence is: the reset must produce "RWW_STM", "write" must produce "Ok wr", and
            // each packet must produce "Ok next" or "Ok end"; the first mismatch stops the
            // transfer with a message naming that packet.
            if (GetResponseString("\r") == "RWW_STM")
            {                
                device.SendCommand("write");
                if (GetResponseString("\r") == "Ok wr")
                {
                    int packet_counter = 0;
                    foreach (var item in packets)
                    {
                        device.SendToDevice(item);
                        var resp = GetResponseString("\r");
                        if (resp == "Ok next" || resp == "Ok end" )
                        {
                            // Progress is a fraction from 0 to 1; for example, with 40 packets,
                            // after the 10th acknowledgement it reads 0.25.
                            vm.PatchingProgress = (double)(packet_counter + 1) / packet_count;
                            packet_counter++;
                        }
                        else
                        {
                            error = string.Format("Пакет №{0} не доставлен. Попробуйте ещё раз.", packet_counter + 1);
                            break;
                        }
                    }
                }
                else
                    error = "Не получено разрешение на запись. Попробуйте ещё раз.";
            }
            else
                error = "Не удалось выполнить сброс контроллера. Отключите его питание на 3 секунды (в том числе USB) и попробуйте ещё раз.";

            // On success the major version stays as it was and the minor version becomes the
            // firmware's version, so 3.5 becomes 3.<new version>.
            if(error == "")
                FirmwareVersion = new Version(FirmwareVersion.Major, this.DeviceInfo.Firmware.Version);
            
            // Runs whether or not an error occurred, so the link always returns to 250000 baud.
            device.setBaudRate(250000);
            DMX_Stopped = false;
            return error;
        }

        /// <summary>
        /// Обновление прошивки устройств с помощью BootLoader
        /// </summary>
        /// <param name="vm"></param>
        /// <returns></returns>
        private async Task<string> PatchFirmwareAVR(ViewModelVideo vm)
        {
            var error = "";
            StopDMX();
            // The AVR path uses "reset" without an underscore and expects "RWW" ending in "\r\n"
            // at 9600 baud.
            device.SendCommand("reset");
            await Task.Delay(100);
            device.setBaudRate(9600);
            await Task.Delay(200);
            if (GetResponseString("\r\n") == "RWW")
            {
                // Rounds up to whole 128-byte pages: 1000 bytes gives 7 pages, and since 896 <
                // 1000 a page is added, making 8.
                var page_count = this.DeviceInfo.Firmware.Data.Length / 128;
                if (page_count * 128 < this.DeviceInfo.Firmware.Data.Length)
                    page_count++;

                var packets = new List<byte[]>();
                // Header packet made of five fixed bytes followed by the page count, high byte
                // first; for 8 pages the last two bytes are 0, 8.
                packets.Add(new byte[] { 92, 183, 3, 175, 64, (byte)(page_count >> 8), (byte)(page_count) });
                for (int buf_pos = 0; buf_pos < this.DeviceInfo.Firmware.Data.Length; buf_pos += 128)
                {
                    var packet = new byte[128];
                    // The last page is padded with 0xFF, so in the 1000-byte example, page 8 holds
                    // 104 firmware bytes followed by 24 bytes of 0xFF.
                    var length = Math.Min(128, this.DeviceInfo.Firmware.Data.Length - buf_pos);
                    for (int i = 0; i < length; i++)
                        packet[i] = this.DeviceInfo.Firmware.Data[i + buf_pos];
                    if (length < 128)
                        for (int i = length; i < 128; i++)
                            packet[i] = 0xff;
                    packets.Add(packet);
                }
                // The CRC covers only the padded pages, so the header is skipped; it is sent high
                // byte first as the final packet.
                var crc = CalcCRC(packets.Skip(1).SelectMany(b => b).ToArray());
                packets.Add(new byte[] { (byte)(crc >> 8), (byte)(crc) });

                // The header must be answered with 0x06, each page with 0x03, and the CRC packet
                // with 0x04; a reply that is missing within 3 seconds counts as a failure.
                device.SendToDevice(packets.First());
                var resp = GetResponse(1);
                if (resp.Length > 0 && resp[0] == 0x06)
                {
                    for (int page = 0; page < page_count; page++)
                    {
                        device.SendToDevice(packets[page + 1]);
                        resp = GetResponse(1);
                        if (resp.Length > 0 && resp[0] == 0x03)
                            vm.PatchingProgress = (double)(page + 1) / page_count;
                        else
                        {
                            error = string.Format("Пакет №{0} не доставлен.", page+1);
                            break;
                        }
                    }
                    // The CRC packet is sent even after a page failure has ended the page loop.
                    device.SendToDevice(packets.Last());
                    resp = GetResponse(1);
                    if (resp.Length == 0 || resp[0] != 0x04)
                        error = "Неверная контрольная сумма.";
                }
                else
                    error = "Заголовочный пакет не доставлен.";
            }
            else
                error = "Не удалось выполнить сброс контроллера. Отключите его питание на 3 секунды (в том числе USB) и попробуйте ещё раз.";
            
            if(error == "")
                FirmwareVersion = new Version(FirmwareVersion.Major, this.DeviceInfo.Firmware.Version);
            
            device.setBaudRate(250000);
            DMX_Stopped = false;
            return error;
        }

        /// <summary>
        /// Посчитать контрольную сумму, используя CRC16
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public ushort CalcCRC(byte[] data)
        {
            // CRC-16 with polynomial 0x8005 and zero initial value, run over big-endian 16-bit
            // words. It reads data[pos + 1], so it expects an even length; firmware pages are
            // always multiples of 128.
            uint crc = 0;
            for (int pos = 0; pos < data.Length; pos += 2)
            {
                // Loads the next word into the low 16 bits of the 32-bit register; the upper half
                // holds the running CRC.
                crc |= (uint)(data[pos] << 8) | data[pos + 1];
                // Shifts the word fully into the upper half, XORing the polynomial whenever bit 31
                // falls out. For the input {0x00, 0x01}, bit 0 only reaches bit 16, no XOR
                // happens, and the result is 0x0001.
                for (int n = 0; n < 16; n++)
                {
                    var crcMSB = crc & 0x8000_0000;
                    crc <<= 1;
                    if (crcMSB > 0)
                        crc ^= 0x8005_0000;
                }
            }
            // The CRC is the upper 16 bits of the register.
            return (ushort)(crc >> 16);
        }

        /// <summary>
        /// Marks the device disconnected only when device.getDevices() returns 0.
        /// </summary>
        public void Disconnect()
        {
            //Если все устройства отключены
            if (device.getDevices() == 0)
            {
                device.isConnected = false;
            }
        }

        public void ConnectionClose()
        {
            try
            {
                // Cleared before closing, so DeviceInfo is null even if close throws.
                DeviceInfo = null;
                if (device.isConnected)
                    device.close();
            }
            catch (Exception error)
            {
                MessageBox.Show("Произошла ошибка при завершении соединения: " + error.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Номер контроллера (адрес линии). 0 - мастер-линия, 1 и далее - слейв-линии
        /// </summary>
        public byte DeviceNumber { get; set; }

        /// <summary>
        /// Является ли устройство мастером
        /// </summary>
        private bool IsDeviceMaster { get { return DeviceNumber == 0; } }

        /// <summary>
        /// Состояние, соответствующее каждому каналу на устройстве (0 - открытая цепь, 1 - закрытая цепь)
        /// </summary>
        public int[] ChannelBinds { get; set; }

        private delegate void RECEIVED_DATA_DELEGATE();

        /// <summary>
        /// Запуск отправки сценария на устройство
        /// </summary>
        /// <param name="loops"></param>
        /// <param name="time"></param>
        /// <param name="channels"></param>
        /// <param name="frames"></param>
        /// <returns></returns>
        public bool TransmitionStart(bool loop_or_time, int loops, DateTime time, int channels, int frames)
        {
            //Окно ожидания для показа индикатора загрузки сценария в контроллер
            progressDial = new DialogWaiting()
            {
                Owner = Application.Current.MainWindow
            };
            progressDial.label_TOP.Text = "Выполняется загрузка сценария...";
            progressDial.Show();

            // loops, channels and frames are narrowed to short, so values above 32767 wrap around.
            scenary_type = loop_or_time;
            scenary_loops = (short)loops;
            scenary_time = time;
            channels_count = (short)channels;
            frames_count = (short)frames;
            // Resetting TRM_STATE before BuildData matters, because an error raised while building
            // sets SEND_ERROR, and LOOP then stops at once with false.
            readingResult = "";
            TRM_STATE = null;
            BuildData();
            // Must run after BuildData, since it encodes the main_data_lenth that BuildData
            // computes.
            controlPack = ControlPack();
            StopDMX();
            bool result = LOOP();
            // Clears the flag only, without sending "_startdmx", so the next StopDMX sends its
            // command again.
            DMX_Stopped = false;
            progressDial.Close();
            return result;
        }
        #region Трансмиссия

        /// <summary>
        /// Создаём кадр с данными
        /// </summary>
        /// <returns></returns>
        private byte[] DataStruct()
        {
            //Объявление и первоначальная инициализация массива байт для передачи в устройство.
            byte[] data = new byte[24];
            try
            {
                // Frame layout: byte 0 is the size (24), bytes 1–2 are the channel count, byte 3
                // is the event count, byte 4 is the line number, byte 5 is the scenario type,
                // bytes 6 onward hold the binds, and bytes 22–23 are zero.
                data[0] = Convert.ToByte(24); //Размер кадра данных
                // BitConverter gives host byte order, which is little-endian on Windows; the
                // reverse writes the value high byte first, so 10 channels becomes 0x00, 0x0A.
                byte[] temp = BitConverter.GetBytes(channels_count); //Количество канналов
                Array.Reverse(temp);
                temp.CopyTo(data, 1);
                data[3] = 1; //Количество событий
                data[4] = DeviceNumber;  //Номер линии устройства
                // 1 is written when the scenario is loop-based (loop_or_time true), and 2 is
                // written otherwise.
                data[5] = Convert.ToByte(scenary_type ? 1 : 2);
                // Each bind takes two big-endian bytes, so the eight binds from ReadDeviceInfo
                // fill bytes 6–21.
                for (int i = 0; i < ChannelBinds.Length; i++)
                {
                    byte[] temp2 = BitConverter.GetBytes((short)ChannelBinds[i]);
                    Array.Reverse(temp2);
                    temp2.CopyTo(data, 6 + 2 * i);
                }
                data[22] = 0;
                data[23] = 0;

                //Возвращаем кадр с данными
                return data;
            }
            catch (Exception error) 
            { 
                TRM_STATE = SEND_ERROR;
                MessageBox.Show(error.Message);
                return data; 
            }            
        }

        /// <summary>
        /// Заголовок сценария
        /// </summary>
        /// <returns></returns>
        private byte[] ScenaryStructHeader()
        {
            // Layout: byte 0 is the size (16), bytes 1–2 are the frame count, bytes 3–4 are the
            // hour and minute, bytes 5–6 are the loop count, and bytes 7–9 are year−2000, month
            // and day; bytes 10–15 stay zero.
            byte[] data = new byte[16];
            data[0] = 16;
            byte[] temp = BitConverter.GetBytes(frames_count);
            Array.Reverse(temp);
            temp.CopyTo(data, 1);
            data[3] = Convert.ToByte(scenary_time.Hour);
            data[4] = Convert.ToByte(scenary_time.Minute);
            byte[] temp2 = BitConverter.GetBytes(scenary_loops);
            Array.Reverse(temp2);
            temp2.CopyTo(data, 5);
            // The year is clamped to 2255 so that year − 2000 fits in a byte; a year before 2000
            // makes Convert.ToByte throw, because the result is negative.
            var year = scenary_time.Year;
            if (scenary_time.Year > 2255)
                year = 2255;
            data[7] = Convert.ToByte(year - 2000);
            data[8] = Convert.ToByte(scenary_time.Month);
            data[9] = Convert.ToByte(scenary_time.Day);
            return data;
        }

        /// <summary>
        /// Остановка DMX сети на устройстве
        /// </summary>
        private void StopDMX()
        {
            try
            {
                // Sends "_stopdmx", waits 200 ms, then flushes the wrapper; on any exception the
                // progress dialog is closed and a message is shown.
                if (!DMX_Stopped)
                {
                    device.SendCommand("_stopdmx");
                    Wait(200);
                    device.Flush();
                    DMX_Stopped = true;
                }
            }
            catch
            {
                progressDial?.Close();
                MessageBox.Show("Ошибка при попытке остановки устройства");
            }

        }

        /// <summary>
        /// Возобновление DMX сети на устройстве
        /// </summary>
        private void StartDMX()
        {
            // Does nothing unless StopDMX actually stopped the output, which keeps stop/start
            // calls paired.
            if (DMX_Stopped)
            {
                device.SendCommand("_startdmx");
                DMX_Stopped = false;
            }
        }

        /// <summary>
        /// Отправка в устройство команды SETDATA, означающей конечной пакет управляющих данных
        /// </summary>
        private void SetData()
        {
            try
            {
                // Sent as the first step of LOOP; a send failure moves the machine to SEND_ERROR.
                device.SendCommand("_setdata");
            }
            catch (Exception error)
            {
                TRM_STATE = SEND_ERROR;
                MessageBox.Show(error.Message);
            }
        }

        /// <summary>
        /// Создать начальный пакет трансмиссии
        /// </summary>
        /// <returns></returns>
        public byte[] ControlPack()
        {
            byte[] result = new byte[5];
            try
            {                
                // A master line sends its whole data length; a slave line sends only its 24-byte
                // data frame.
                byte[] temp = BitConverter.GetBytes(IsDeviceMaster ? main_data_lenth : 24);
                Array.Reverse(temp);
                result[0] = 0x03;
                // Keeps the low three bytes of the big-endian length, so lengths must stay below
                // 2^24.
                for (int i = 1; i < 4; i++)
                {
                    result[i] = temp[i];
                }
                // The checksum is a byte sum that subtracts 255 whenever it passes 255. For a
                // slave packet the result is {3, 0, 0, 24, 27}; for a length of 1040 (0x000410)
                // the checksum is 3+0+4+16 = 23.
                int summ = result[0];
                for (int i = 0; i < 3; i++)
                {
                    summ += result[i + 1];
                    if (summ > 255)
                    {
                        summ -= 255;
                    }
                }
                result[4] = Convert.ToByte(summ);
            }
            catch (Exception error)
            {
                TRM_STATE = SEND_ERROR;
                MessageBox.Show(error.Message);
            }
            return result;
        }

        /// <summary>
        /// Создаём пакеты управляющих данных для передачи в устройство
        /// </summary>
        private void BuildData()
        {
            // The packet list is rebuilt on every call, so stale packets from an earlier upload
            // are never resent.
            main_data_lenth = 0;
            packetList = new List<byte[]>();
            if (IsDeviceMaster)
            {
                //Стандартный размер массива
                byte[] temp_data = new byte[4190208];

                // On a master line the stream is the 24-byte data frame, then the 16-byte scenario
                // header, then SCENARY, all copied into a buffer of 4190208 bytes.
                byte[] data_struct = DataStruct();
                byte[] scn_struct = ScenaryStructHeader();
                // SCENARY must be non-null here, since its length is read outside the try block.
                main_data_lenth = data_struct.Length + scn_struct.Length + SCENARY.Length;
                data_struct.CopyTo(temp_data, 0);
                scn_struct.CopyTo(temp_data, data_struct.Length);
                try
                {
                    // SCENARY must be set before transmission. If it does not fit, the error is
                    // shown and the upload fails.
                    SCENARY.CopyTo(temp_data, data_struct.Length + scn_struct.Length);
                }
                catch
                {
                    TRM_STATE = SEND_ERROR;
                    MessageBox.Show("Ошибка загрузки сценария.\nВозможно сценарий имеет слишком большой размер.");
                }
                
                // If the total is not below the buffer size, no packets are built.
                if (main_data_lenth < 4190208)
                {
                    // Splits the stream into 128-byte payloads, rounding up. For example, 300
                    // bytes gives packets of 130, 130 and 46 bytes; the last one carries 44
                    // payload bytes.
                    int packet_count = main_data_lenth / 128; 
                    if (main_data_lenth % 128 > 0)
                        packet_count++;

                    for (int i = 0; i < packet_count; i++)
                    {
                        byte[] packet;
                        if (i == packet_count - 1)
                        {
                            packet = new byte[main_data_lenth - (i * 128) + 2];
                            Buffer.BlockCopy(temp_data, i * 128, packet, 1, main_data_lenth - (i * 128));                            
                        }
                        else
                        {
                            packet = new byte[130];
                            Buffer.BlockCopy(temp_data, i * 128, packet, 1, 128);                            
                        }
                        // The first byte is the payload length (128, or the remainder for the last
                        // packet); the payload starts at index 1.
                        packet[0] = Convert.ToByte(packet.Length - 2);
                        // Контрольная сумма
                        short summ = packet[0];
                        // Uses the same wrapping sum as ControlPack, starting from the length
                        // byte: 255 + 100 = 355 becomes 100. A short is large enough, since the
                        // sum never goes above 510 before the wrap.
                        for (int j = 0; j < packet.Length - 2; j++)
                        {
                            summ += packet[j + 1];
                            if (summ > 255)
                            {
                                summ -= 255;
                            }
                        }
                        packet[packet.Length - 1] = Convert.ToByte(summ);
                        packetList.Add(packet);
                    }
                }
            }
            else
            {
                //Размер массива пакетов
                byte[] temp_data = new byte[24];
                // A slave line sends only its data frame, as a single 26-byte packet: [24][24-byte
                // frame][checksum].
                byte[] packet = new byte[temp_data.Length + 2];
                try
                {
                    temp_data = DataStruct();
                    Buffer.BlockCopy(temp_data, 0, packet, 1, temp_data.Length);
                }
                catch
                {
                    MessageBox.Show("Ошибка загрузки сценария.\nВозможно сценарий имеет слишком большой размер.");
                }

                // Used by ControlPack as the length field for the whole upload.
                main_data_lenth = temp_data.Length;

                packet[0] = Convert.ToByte(packet.Length - 2);
                short summ = packet[0];
                for (int i = 0; i < packet.Length - 2; i++)
                {
                    summ += packet[i + 1];
                    if (summ > 255)
                    {
                        summ -= 255;
                    }
                }
                packet[packet.Length - 1] = Convert.ToByte(summ);

                packetList.Add(packet);                
            }
        }

        /// <summary>
        /// Отправка пакета в устройство
        /// </summary>
        /// <param name="index"></param>
        private void PacketSend(int index)
        {
            try
            {
                device.SendToDevice(packetList[index]);
            }
            catch (Exception error)
            {
                TRM_STATE = SEND_ERROR;
                MessageBox.Show(error.Message);
            }
        }

        /// <summary>
        /// Возвращает пришедший из устройства пакет
        /// </summary>
        /// <param name="count">Кол-во байт, которое мы хотим получить из устройства</param>
        /// <returns></returns>
        private byte[] GetResponse(int count)
        {
            byte[] result_data = new byte[0];
            Stopwatch sw = Stopwatch.StartNew();
            var data = new List<byte>(0);
            // Polls every 10 ms, pumping UI messages, for up to 3 seconds.
            while (sw.ElapsedMilliseconds < 3000)
            {
                uint answer = device.checkRXQueue();
                if (answer > 0)
                {
                    // Reads no more than the bytes still missing, so bytes beyond count stay
                    // queued for the next reader.
                    var packetSize = (uint)Math.Min(answer, count - data.Count);
                    data.AddRange(device.getFromDevice(packetSize));
                    // Returns only when exactly count bytes have arrived; on timeout any partial
                    // data is dropped and an empty array is returned.
                    if (data.Count == count)
                    {
                        sw.Stop();
                        return data.ToArray();
                    }
                }
                Wait(10);
            }
            sw.Stop();
            return result_data;
        }

        /// <summary>
        /// Возвращает пришедший из устройства ответ
        /// </summary>
        /// <returns></returns>
        private string GetResponseString(string end)
        {
            Stopwatch sw = Stopwatch.StartNew();
            string result_data = "";
            while (sw.ElapsedMilliseconds < 3000)
            {
                // Reads one byte at a time as ASCII, so the reader stops right after the
                // terminator and leaves any later bytes queued.
                if (device.checkRXQueue() > 0)
                {
                    var part = device.getFromDevice(1);
                    if (part.Length > 0)
                    {
                        result_data += Encoding.ASCII.GetString(part);
                        // A multi-byte terminator such as "\r\n" matches only once all of its
                        // bytes have arrived.
                        if (result_data.EndsWith(end))
                        {
                            sw.Stop();
                            // Replace removes every occurrence of the terminator, so the bytes
                            // 'O', 'k', '\r' yield "Ok".
                            return result_data.Replace(end, "");
                        }
                    }
                }
                Wait(10);
            }
            sw.Stop();
            // A timeout returns "", which never equals any expected reply, so callers treat it as
            // a failure.
            return "";
        }

        [Obsolete]
        private string GetResponseString_OLD()
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 3000)
            {
                uint answer = device.checkRXQueue();
                if (answer > 0)
                {
                    // Drains the whole receive queue at once and decodes it with the system
                    // default encoding.
                    byte[] data = device.getFromDevice(answer);
                    string str = Encoding.Default.GetString(data);

                    int end_marker = str.IndexOf('\r');
                    // Returns the text before the first '\r' only when that text is not empty;
                    // otherwise the bytes read are dropped and polling goes on.
                    if (end_marker > 0)
                    {
                        return str.Substring(0, end_marker);
                    }
                }
                Wait(10);
            }
            sw.Stop();
            return "";
        }
       
        #endregion /**** Трансмиссия ****/

        /// <summary>
        /// Версия прошивки устройства
        /// </summary>
        public Version FirmwareVersion { get; private set; }

        /// <summary>
        /// Информация о модели подключённого устройства
        /// </summary>
        public DeviceInfo DeviceInfo { get; private set; }

        /// <summary>
        /// Считать информацию об устройстве
        /// </summary>
        public void ReadDeviceInfo()
        {
            // Both properties are cleared first, so after a failed read they stay null and
            // PatchFirmware cannot proceed.
            this.FirmwareVersion = null;
            this.DeviceInfo = null;
            try
            {
                StopDMX();

                device.SendCommand("_getversion");
                var version = GetResponseString("\r");
                // The version reply must be exactly "soft:<major>.<minor>". For example,
                // "soft:3.12" gives Version 3.12, and the model is then looked up by Id 3.
                var match = new Regex("^soft:(\\d+)\\.(\\d+)$").Match(version);
                if (!match.Success)
                {
                    StartDMX();
                    return;
                }

                this.FirmwareVersion = new Version(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value));

                this.DeviceInfo = App.Devices.AvailableDevices.FirstOrDefault(c => c.Id == FirmwareVersion.Major);
                if (this.DeviceInfo == null)
                {
                    StartDMX();
                    return;
                }

                device.SendCommand("_getnumber");
                byte dn;
                // If the reply does not parse as a byte, DeviceNumber keeps its previous value.
                if (byte.TryParse(GetResponseString("\r"), out dn))
                    DeviceNumber = dn;

                ChannelBinds = new int[8];
                device.SendCommand("_getchanels");
                var bindsArr = this.GetResponseString("\r").Split(',');
                // The binds are applied only when the reply has exactly as many comma-separated
                // items as the model has channels; entries that fail to parse stay 0.
                if (bindsArr.Length == this.DeviceInfo.ChannelsCount)
                {
                    for (int i = 0; i < ChannelBinds.Length; i++)
                    {
                        if (int.TryParse(bindsArr[i], out var bind))
                            ChannelBinds[i] = bind;
                    }
                }

                // Every exit that returns normally restarts DMX through StartDMX.
                StartDMX();
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Цикл передачи пакетов сценария в устройство
        /// </summary>
        /// <returns></returns>
        private bool LOOP()
        {
            // Progress is shown as a packet index, which matches packet_send_counter after each
            // acknowledgement.
            progressDial.progressBarMaximum = packetList.Count - 1;
            bool loop = true;
            bool result = false;
            packet_send_counter = 0;
            // Reset on every success, so the limit applies only to consecutive failures: the
            // fourth failure in a row moves the state to SEND_ERROR.
            int error_counter = 0;//Счетчик ошибок

            // On the first pass TRM_STATE is null, so the final else moves it to SEND_STOP. The
            // order is then SetData, the control packet, each data packet, and finally completion.
            while (loop)
            {
                if (error_counter > 3)
                    TRM_STATE = SEND_ERROR;
                if (TRM_STATE == SEND_STOP)
                {
                    SetData();
                    TRM_STATE = SEND_SET;
                }
                else if (TRM_STATE == SEND_SET)
                {
                    // The 50 ms wait comes before reading the reply; the control packet is resent
                    // until the device answers "Ok".
                    device.SendToDevice(controlPack);
                    Wait(50);
                    string response = GetResponseString("\r");
                    if (response == DATA_OK)
                    {
                        error_counter = 0;
                        TRM_STATE = SEND_CONTROL;
                    }
                    else if (response == ERROR_TIMEOUT_DATA)
                        System.Windows.MessageBox.Show("Control packet timeout error", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    else error_counter++; 
                }
                else if (TRM_STATE == SEND_CONTROL)
                {
                    // Once the counter passes the last index, every packet has been acknowledged,
                    // and the upload completes.
                    if (packet_send_counter > packetList.Count - 1)
                    {
                        TRM_STATE = SEND_COMPLETED;
                        progressDial.progressBarValue = progressDial.progressBarMaximum;
                    }
                    else
                    {
                        PacketSend(packet_send_counter);
                        Wait(70);
                        string response = GetResponseString("\r");
                        // Only "Ok" advances to the next packet; a failed packet is resent with
                        // the same index.
                        if (response == DATA_OK)
                        {
                            error_counter = 0;
                            packet_send_counter++;
                            TRM_STATE = SEND_CONTROL;
                            progressDial.progressBarValue = packet_send_counter;
                        }
                        else if (response == ERROR_TIMEOUT_DATA)
                            System.Windows.MessageBox.Show("Packet timeout error", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        else error_counter++;
                    }
                }
                else if (TRM_STATE == SEND_COMPLETED)
                {
                    // TRM_STATE is left as "", so a later LOOP call starts again from SEND_STOP.
                    TRM_STATE = "";
                    loop = false;
                    result = true;
                }
                else if (TRM_STATE == SEND_ERROR)
                {
                    TRM_STATE = "";
                    loop = false;
                    result = false;
                }
                else TRM_STATE = SEND_STOP;
            }
            progressDial.Close();
            return result;
        }
        
        /// <summary>
        /// Метод ожидания в течении указанного кол-ва мc с вызовом процедуры Application.DoEvents();
        /// </summary>
        /// <param name="value"></param>
        private void Wait(int value)
        {
            // A busy loop that calls WinForms DoEvents, so UI handlers can run in the middle of a
            // device exchange while this thread is blocked.
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < value)
            {
                System.Windows.Forms.Application.DoEvents();
            }
            sw.Stop();
        }
        #region /**** Аксессоры ****/
        /// <summary>
        /// Returns the number of data packets the device has acknowledged in the current or last
        /// upload.
        /// </summary>
        public int Get_Packet_Index()
        {
            return packet_send_counter;
        }

        /// <summary>
        /// readingResult is reset to "" at each TransmitionStart.
        /// </summary>
        public string GetResultString()
        {
            return readingResult;
        }

        /// <summary>
        /// Reads the driver version from the device wrapper.
        /// </summary>
        public uint GetDriverVersion()
        {
            return device.getDriverVersion();
        }
        #endregion
    }
}
