// Stand-in for the radio: it answers on a serial port as the radio answers the read dialog (Form3)
// and the write dialog (Form4). Usage: mono RadioStub.exe PORT [IMAGE]. Its memory is read from
// IMAGE when that file exists, else blank but for its identity block and a password of six zero
// bytes, and it is saved to IMAGE after each session that ends with command 69.
using System;
using System.IO;
using System.IO.Ports;
using System.Text;

namespace RadioStub
{
    /// <summary>
    /// Loops forever over sessions, answering one-byte commands against the same in-memory image
    /// after each handshake. Command 77 returns the identity block with its last byte set to the
    /// complement of the key sent. Command 67 checks six bytes against the stored password, each
    /// byte XORed first with the key shifted left by its position plus one. Commands 82 and 0x57
    /// read and write little-endian addressed blocks guarded by an 8-bit additive checksum. A
    /// timeout, a wrong password, an out-of-range block, a bad checksum or an unknown byte returns
    /// to waiting, and an unknown byte counts toward the next handshake.
    /// </summary>
    internal static class Program
    {
        // Form1's memory map, its starting modelIndex and its HandshakeData.
        private const int sizeTotalData = 0x350, addrDebugData = 0x260, modelNumber = 200;
        private static readonly string handshake = "PROGRAM";
        private static SerialPort port;

        private static void Main(string[] args)
        {
            string image = args.Length > 1 ? args[1] : null;
            byte[] memory = new byte[sizeTotalData];
            if (image != null && File.Exists(image))
                memory = File.ReadAllBytes(image);
            else
                memory[addrDebugData + 144 + 14] = modelNumber;
            port = new SerialPort(args[0]);
            port.Open();
            int pending = -1;
            while (true)
            {
                // Waiting: a session starts once the last bytes that arrived are the handshake.
                port.ReadTimeout = SerialPort.InfiniteTimeout;
                StringBuilder recent = new StringBuilder();
                while (!recent.ToString().EndsWith(handshake))
                {
                    recent.Append((char)(pending >= 0 ? pending : port.ReadByte()));
                    pending = -1;
                }
                Answer("handshake", (byte)'A');

                // In a session a pause of a second, or a command out of turn, ends it.
                port.ReadTimeout = 1000;
                int key = 0;
                try
                {
                    while (true)
                    {
                        int command = port.ReadByte();
                        if (command == 77)
                        {
                            key = port.ReadByte();
                            byte[] identity = new byte[16];
                            Array.Copy(memory, addrDebugData + 144, identity, 0, 16);
                            identity[15] = (byte)~key;
                            Answer("identity, key " + key, identity);
                        }
                        else if (command == 67)
                        {
                            byte[] password = Read(6);
                            bool right = true;
                            for (int i = 0; i < 6; i++)
                                right &= (byte)(password[i] ^ (byte)(key << (i + 1))) == memory[addrDebugData + 32 + i];
                            Answer(right ? "password right" : "password wrong", (byte)(right ? 'A' : 'N'));
                            if (!right)
                                break;
                        }
                        else if (command == 82)
                        {
                            byte[] request = Read(3);
                            int address = request[0] | request[1] << 8, n = request[2];
                            if (address + n > sizeTotalData)
                                break;
                            byte[] reply = new byte[n + 5];
                            reply[0] = 82;
                            Array.Copy(request, 0, reply, 1, 3);
                            Array.Copy(memory, address, reply, 4, n);
                            reply[n + 4] = CheckSum(reply, 4, n);
                            Answer("read " + address.ToString("X4") + " " + n, reply);
                        }
                        else if (command == 0x57)
                        {
                            byte[] request = Read(3);
                            int address = request[0] | request[1] << 8, n = request[2];
                            byte[] data = Read(n + 1);
                            if (address + n > sizeTotalData || data[n] != CheckSum(data, 0, n))
                                break;
                            Array.Copy(data, 0, memory, address, n);
                            Answer("write " + address.ToString("X4") + " " + n, (byte)'A');
                        }
                        else if (command == 83)
                        {
                            Array.Copy(Read(6), 0, memory, addrDebugData + 32, 6);
                            Answer("new password", (byte)'A');
                        }
                        else if (command == 69)
                        {
                            if (image != null)
                                File.WriteAllBytes(image, memory);
                            Answer("end", (byte)'E');
                            break;
                        }
                        else
                        {
                            pending = command;
                            break;
                        }
                    }
                }
                catch (TimeoutException)
                {
                }
            }
        }

        private static byte[] Read(int n)
        {
            byte[] data = new byte[n];
            for (int i = 0; i < n; i++)
                data[i] = (byte)port.ReadByte();
            return data;
        }

        private static byte CheckSum(byte[] data, int start, int len)
        {
            int sum = 0;
            for (int i = start; i < start + len; i++)
                sum += data[i];
            return (byte)sum;
        }

        private static void Answer(string what, params byte[] reply)
        {
            port.Write(reply, 0, reply.Length);
            Console.WriteLine(what);
        }
    }
}
