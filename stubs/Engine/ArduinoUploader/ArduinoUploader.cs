// Replacement for the ArduinoUploader library (outside code, not rebuilt), written from its callers
// (src/HardwareArduinoLoader.cs and its UploadLogger): it reads the Intel HEX image, opens the port with
// System.IO.Ports, writes the image in the board's pages reporting progress, and reports its states and
// errors through the logger. It speaks no bootloader protocol: the pages go out as they are.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using ArduinoUploader.Hardware;

namespace ArduinoUploader
{
    /// <summary>Where an upload stands, as the logger hears it.</summary>
    public enum State
    {
        NotRunning,
        DownloadingArduinoCore,
        CompilingArduinoCore,
        Compiling,
        Uploading,
        Failing,
        Failed,
        Succeeded
    }

    /// <summary>What the uploader tells about its run.</summary>
    public interface IArduinoUploaderLogger
    {
        void Error(string message, Exception exception);
        void Warn(string message);
        void Info(string message);
        void Debug(string message);
        void Trace(string message);
        void SetState(State state);
    }

    public class ArduinoSketchUploaderOptions
    {
        public string FileName { get; set; }
        public string PortName { get; set; }
        public ArduinoModel ArduinoModel { get; set; }
    }

    public class ArduinoSketchUploader
    {
        private readonly ArduinoSketchUploaderOptions options;
        private readonly IArduinoUploaderLogger logger;
        private readonly IProgress<double> progress;

        public ArduinoSketchUploader(ArduinoSketchUploaderOptions options, IArduinoUploaderLogger logger, IProgress<double> progress)
        {
            this.options = options;
            this.logger = logger;
            this.progress = progress;
        }

        /// <summary>
        /// Blocks until the image is written. Progress goes from 0 to 1 a page at a time; once the whole
        /// image is written and the port let go, the states go Uploading, then Succeeded. Any failure (a
        /// missing or bad file, a port that will not open or write) reports Failing and then the error.
        /// </summary>
        public void UploadSketch()
        {
            try
            {
                logger?.Info("Reading " + options.FileName);
                byte[] image = ReadIntelHex(options.FileName);
                int pageSize = options.ArduinoModel == ArduinoModel.Mega2560 ? 256 : 128;

                using (SerialPort port = new SerialPort(options.PortName, 115200))
                {
                    port.WriteTimeout = 1000;
                    port.Open();
                    progress?.Report(0);
                    for (int offset = 0; offset < image.Length; offset += pageSize)
                    {
                        int length = Math.Min(pageSize, image.Length - offset);
                        port.Write(image, offset, length);
                        logger?.Trace("Wrote page at " + offset);
                        progress?.Report((double)(offset + length) / image.Length);
                    }
                }
                logger?.Info("Wrote " + image.Length + " bytes to " + options.PortName);
                logger?.SetState(State.Uploading);
                logger?.SetState(State.Succeeded);
            }
            catch (Exception e)
            {
                logger?.SetState(State.Failing);
                logger?.Error("Upload to " + options.PortName + " failed: " + e.Message, e);
            }
        }

        /// <summary>
        /// The image an Intel HEX file describes: data records (type 00) placed at their addresses,
        /// moved by extended segment (02) and linear (04) address records, ending at the end record (01).
        /// Every record's checksum is checked.
        /// </summary>
        private static byte[] ReadIntelHex(string fileName)
        {
            var memory = new SortedDictionary<int, byte>();
            int baseAddress = 0;
            foreach (string rawLine in File.ReadAllLines(fileName))
            {
                string line = rawLine.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
                {
                    throw new InvalidDataException("Not an Intel HEX record: " + line);
                }
                byte[] record = new byte[(line.Length - 1) / 2];
                for (int i = 0; i < record.Length; i++)
                {
                    record[i] = byte.Parse(line.Substring(1 + i * 2, 2), NumberStyles.HexNumber);
                }
                int count = record[0];
                if (record.Length != count + 5)
                {
                    throw new InvalidDataException("Wrong record length: " + line);
                }
                byte sum = 0;
                foreach (byte b in record)
                {
                    sum += b;
                }
                if (sum != 0)
                {
                    throw new InvalidDataException("Bad checksum: " + line);
                }

                int address = (record[1] << 8) | record[2];
                switch (record[3])
                {
                    case 0x00:
                        for (int i = 0; i < count; i++)
                        {
                            memory[baseAddress + address + i] = record[4 + i];
                        }
                        break;
                    case 0x01:
                        return ToImage(memory);
                    case 0x02:
                        baseAddress = ((record[4] << 8) | record[5]) << 4;
                        break;
                    case 0x04:
                        baseAddress = ((record[4] << 8) | record[5]) << 16;
                        break;
                }
            }
            throw new InvalidDataException("No end record in " + fileName);
        }

        /// <summary>The bytes from address 0 to the highest one written; gaps hold 0xFF, as erased flash does.</summary>
        private static byte[] ToImage(SortedDictionary<int, byte> memory)
        {
            if (memory.Count == 0)
            {
                throw new InvalidDataException("The HEX file holds no data");
            }
            int top = 0;
            foreach (int address in memory.Keys)
            {
                top = address;
            }
            byte[] image = new byte[top + 1];
            Array.Fill(image, (byte)0xFF);
            foreach (KeyValuePair<int, byte> entry in memory)
            {
                image[entry.Key] = entry.Value;
            }
            return image;
        }
    }
}

namespace ArduinoUploader.Hardware
{
    public enum ArduinoModel
    {
        UnoR3,
        Mega2560
    }
}
