// Stand-in for the BMS, a device that is not rebuilt here: a Modbus RTU slave at station 1 on a
// serial port, with the bootloader that the firmware update talks to.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using HslCommunication.Core;

namespace BmsSim
{
    public class Bms
    {
        /// <summary>
        /// Holding registers by address; registers never set read 0.
        /// </summary>
        public readonly ushort[] Registers = new ushort[65536];
        /// <summary>
        /// File the bootloader writes the received image to.
        /// </summary>
        public string ImagePath;
        /// <summary>
        /// Set by a test: the bootloader's replies go out in two pieces, 150 ms apart.
        /// </summary>
        public bool SplitReplies;
        /// <summary>
        /// Set by a test: how many final frames are answered with a wrong checksum.
        /// </summary>
        public int BadFinalChecksums;
        /// <summary>
        /// Set by a test: the bootloader answers the handshake but no frame.
        /// </summary>
        public bool IgnoreFrames;

        private readonly SerialPort port;
        private Thread thread;
        private volatile bool running;
        private bool bootloader;
        private byte[] image = new byte[0];

        public Bms(string portName)
        {
            port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One);
        }

        /// <summary>
        /// Arguments: port path, then ADDRESS=VALUE register pairs (decimal) and the image file.
        /// </summary>
        static void Main(string[] args)
        {
            Bms bms = new Bms(args[0]);
            for (int i = 1; i < args.Length; i++)
            {
                string[] pair = args[i].Split('=');
                if (pair.Length == 2)
                {
                    bms.Registers[Convert.ToInt32(pair[0])] = Convert.ToUInt16(pair[1]);
                }
                else
                {
                    bms.ImagePath = args[i];
                }
            }
            bms.Start();
            Console.WriteLine("BMS on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            port.Open();
            // Whatever was sent while nobody listened is dropped.
            port.DiscardInBuffer();
            bootloader = false;
            running = true;
            thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            running = false;
            thread.Join();
            port.Close();
        }

        /// <summary>
        /// Collects bytes until the line has been quiet for 20 ms, then takes them as one frame.
        /// </summary>
        private void Run()
        {
            List<byte> received = new List<byte>();
            DateTime last = DateTime.Now;
            byte[] chunk = new byte[4096];
            while (running)
            {
                int available = port.BytesToRead;
                if (available > 0)
                {
                    int count = port.Read(chunk, 0, Math.Min(available, chunk.Length));
                    for (int i = 0; i < count; i++)
                    {
                        received.Add(chunk[i]);
                    }
                    last = DateTime.Now;
                }
                else if (received.Count > 0 && (DateTime.Now - last).TotalMilliseconds >= 20)
                {
                    bool boot = bootloader;
                    byte[] reply = boot ? Bootloader(received.ToArray()) : Modbus(received.ToArray());
                    if (reply != null)
                    {
                        int first = boot && SplitReplies ? reply.Length / 2 : reply.Length;
                        port.Write(reply, 0, first);
                        if (first < reply.Length)
                        {
                            Thread.Sleep(150);
                            port.Write(reply, first, reply.Length - first);
                        }
                    }
                    // The bootloader keeps what it did not take as a frame for the rest to follow.
                    if (reply != null || !boot)
                    {
                        received.Clear();
                    }
                    last = DateTime.Now;
                }
                else
                {
                    Thread.Sleep(2);
                }
            }
        }

        /// <summary>
        /// Answers function 03 and 06 at station 1; anything else, or a bad CRC, gets no answer.
        /// </summary>
        private byte[] Modbus(byte[] frame)
        {
            if (frame.Length != 8 || frame[0] != 1 || !Crc16.Check(frame, frame.Length))
            {
                return null;
            }
            int address = (frame[2] << 8) | frame[3];
            int value = (frame[4] << 8) | frame[5];
            if (frame[1] == 0x03)
            {
                Console.WriteLine("03 read " + address + " count " + value);
                byte[] reply = new byte[3 + 2 * value];
                reply[0] = 1;
                reply[1] = 0x03;
                reply[2] = (byte)(2 * value);
                for (int i = 0; i < value; i++)
                {
                    ushort register = Registers[(address + i) & 0xFFFF];
                    reply[3 + 2 * i] = (byte)(register >> 8);
                    reply[4 + 2 * i] = (byte)register;
                }
                return Crc16.Append(reply);
            }
            if (frame[1] == 0x06)
            {
                Console.WriteLine("06 write " + address + " value " + value);
                Registers[address] = (ushort)value;
                // 跳转到bootloader
                if (address == 0x3000 && value == 0x5A)
                {
                    bootloader = true;
                    Console.WriteLine("bootloader");
                }
                return frame;
            }
            return null;
        }

        /// <summary>
        /// Answers the handshake and each firmware frame; the final frame writes the image and
        /// goes back to Modbus.
        /// </summary>
        private byte[] Bootloader(byte[] frame)
        {
            string text = Encoding.ASCII.GetString(frame);
            if (text.StartsWith("AABBCC0") || text.StartsWith("AABBCC1"))
            {
                Console.WriteLine("handshake " + text.Substring(0, 7) + (text[6] == '0' ? " (firmware only)" : " (firmware and parameter reset)"));
                return Encoding.ASCII.GetBytes("DDEEFF");
            }
            if (IgnoreFrames)
            {
                return null;
            }
            int length = frame.Length;
            if (length == 2052 && frame[0] == 0x5A && frame[2050] == 0xAA)
            {
                byte xor = Store(frame, 2048);
                Console.WriteLine("frame " + frame[1] + ", 2048 bytes");
                return new byte[] { 0x5A, frame[1], xor, 0xAA };
            }
            if (length >= 5 && frame[0] == 0x5A && frame[length - 3] == 0xF5 && frame[length - 2] == 0x5F)
            {
                byte xor = Store(frame, length - 5);
                int total = (frame[1] - 1) * 2048 + length - 5;
                Console.WriteLine("final frame " + frame[1] + ", " + (length - 5) + " bytes, image " + total + " bytes");
                if (BadFinalChecksums > 0)
                {
                    BadFinalChecksums--;
                    Console.WriteLine("final frame answered with a wrong checksum");
                    return new byte[] { 0x5A, frame[1], (byte)~xor, 0xF5, 0x5F };
                }
                if (ImagePath != null)
                {
                    byte[] received = new byte[total];
                    Array.Copy(image, received, total);
                    File.WriteAllBytes(ImagePath, received);
                    Console.WriteLine("image written to " + ImagePath);
                }
                bootloader = false;
                return new byte[] { 0x5A, frame[1], xor, 0xF5, 0x5F };
            }
            return null;
        }

        /// <summary>
        /// Keeps the frame's data at (n - 1) * 2048 and returns its XOR.
        /// </summary>
        private byte Store(byte[] frame, int count)
        {
            int offset = (frame[1] - 1) * 2048;
            if (image.Length < offset + count)
            {
                Array.Resize(ref image, offset + count);
            }
            byte xor = 0;
            for (int i = 0; i < count; i++)
            {
                image[offset + i] = frame[2 + i];
                xor ^= frame[2 + i];
            }
            return xor;
        }
    }
}
