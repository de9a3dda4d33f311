/*
 * Sends a two-step command to a device over TCP and reports whether both replies were accepted.
 * Main reads an address, a port and three ids from the command line and checks them with
 * isValidArguments. It then sends two 11-byte frames that differ only in a sequence byte, each
 * sealed with a CRC-16 from CRC16calc. After each write it reads once and judges the reply, and
 * the second step counts only if the first one passed.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

public class CRC16calc
{
    /// <summary>
    /// Lookup table filled once by the constructor. Entry i is the CRC of the single byte i with a
    /// zero start value, which lets ComputeChecksum handle a whole byte per step.
    /// </summary>
    private ushort[] table = new ushort[256];
    private const ushort poly = 0x1021;
    /// <summary>
    /// Overwritten by the constructor with the chosen InitialCrcValue.
    /// </summary>
    private ushort initialValue = 0x0000;


    public CRC16calc(InitialCrcValue initialValue)
    {
        this.initialValue = (ushort)initialValue;

        for (int i = 0; i < table.Length; ++i)
        {
            ushort temp = 0;
            // Byte i is placed in the top of a 16-bit register, and eight bits are shifted through
            // the polynomial. For example, i = 1 reaches bit 15 only on the last pass, giving
            // table[1] = 0x1021, while table[0] stays 0.
            ushort a = (ushort)(i << 8);
            for (int j = 0; j < 8; ++j)
            {
                if (((temp ^ a) & 0x8000) != 0)
                {
                    temp = (ushort)((temp << 1) ^ poly);
                }
                else
                {
                    temp <<= 1;
                }
                a <<= 1;
            }
            table[i] = temp;
        }
    }

    public ushort ComputeChecksum(byte[] bytes)
    {
        ushort crc = initialValue;
        for (int i = 0; i < bytes.Length; ++i)
        {
            // The high byte of the running CRC is XORed with the input byte to pick a table entry,
            // and the low byte moves up. The ushort cast drops bits shifted past 16. An empty
            // array returns the start value unchanged.
            crc = (ushort)((crc << 8) ^ table[((crc >> 8) ^ (0xFF & bytes[i]))]);
        }
        return crc;
    }

    public byte[] ComputeChecksumBytes(byte[] bytes)
    {
        ushort crc = ComputeChecksum(bytes);
        byte[] result = new byte[2];
        // Big-endian order, so a CRC of 0x1234 gives {0x12, 0x34}.
        result[0] = (byte)(crc >> 8);
        result[1] = (byte)(crc & 0x00FF);
        return result;
    }
}


public enum InitialCrcValue
{
    Zeros = 0,
    NonZero1 = 0xffff,
    NonZero2 = 0x1D0F
}

namespace PrivoZa
{
    class Program
    {
        static string sIPAddress;
        static int nPort; static int nId1; static int nId2; static int nId3;

        static void Main(string[] args)
        {
            try
            {
                // Parsing happens before validation, so a non-numeric port or id throws and is
                // reported by the catch below.
                if (args.Count() == 5)                          // Se recibe: IP_Address | PORT | id1 | id2 | id3
                {
                    sIPAddress = args[0];
                    nPort = int.Parse(args[1]);

                    nId1 = int.Parse(args[2]);
                    nId2 = int.Parse(args[3]);
                    nId3 = int.Parse(args[4]);

                    if (isValidArguments(sIPAddress, nPort, nId1, nId2, nId3))
                    {
                        bool bError = true;
                        TcpClient tcpClient = new TcpClient();
                        tcpClient.Connect(sIPAddress, nPort);
                        NetworkStream ns = tcpClient.GetStream();

                        int seq = 1;
                        // Both frames, seq 1 then seq 2, go over the same connection.
                        while (seq <= 2)
                        {
                            byte[] command = new byte[11];
                            command[0] = 0x21;
                            command[1] = (byte)nId1;
                            command[2] = (byte)nId2;
                            command[3] = (byte)nId3;
                            command[4] = 0x2;
                            command[5] = 0x00;
                            command[6] = 0x3d;
                            command[7] = (byte)seq;

                            CRC16calc crc16calc = new CRC16calc(InitialCrcValue.NonZero2);
                            // The CRC covers frame bytes 1 to 7 only, leaving out the leading byte
                            // and the trailing terminator.
                            byte[] checksum = crc16calc.ComputeChecksumBytes(new byte[] { command[1], command[2], command[3], command[4], command[5], command[6], command[7] });
                            // The checksum is stored low byte first, the reverse of
                            // ComputeChecksumBytes, so 0x1234 goes out as 0x34, 0x12.
                            command[8] = checksum[1];
                            command[9] = checksum[0];
                            command[10] = 0x0a;

                            ns.Write(command, 0, command.Length);

                            
                            byte[] buffer = new byte[100];
                            // A single Read is taken as the whole reply.
                            int read = ns.Read(buffer, 0, buffer.Length);

                            // A reply passes only if that read returned exactly 6 bytes with 0xff
                            // or 0xf9 at index 4. For seq 2 it also needs seq 1 to have passed, so
                            // bError ends false only when both replies pass.
                            if (read == 6 && (buffer[4] == 0xff || buffer[4] == 0xf9) && (seq == 1 || bError == false))
                            {
                                if (seq == 1)                        
                                {
                                    bError = false;
                                }
                                else
                                {
                                    bError = false;
                                }
                            }
                            else
                            {
                                bError = true;
                            }

                            seq++;
                        }
                    
                        if(bError == false)
                        {
                            Console.WriteLine("[ SUCCESS ] Comando de desactivar libre salida efectuado correctamente a la controladora OBREREN.");
                        }
                        else
                        {
                            Console.WriteLine("[ ERROR ] Comando de desactivar libre salida no se ha efectuado correctamente a la controladora OBREREN.");
                        }
                        tcpClient.Close();
                    }
                    else
                    {
                        Console.WriteLine("[ ERROR ] El formato de los argumentos IP_Address/Port es incorrecto.");
                    }
                }
                else
                {
                    Console.WriteLine("[ ERROR ] El numero de argumentos es incorrecto.\r\n\n\t* Argumentos: IP_Address Port id1 id2 id3");
                }

                          
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ ERROR ] " + ex.Message);
            }
        }

    

        /// <summary>
        /// Ids must be 0 to 255 so that the byte casts in the frame keep their value. The port must
        /// be 1 to 65535, and the address must parse as IPv4 or IPv6.
        /// </summary>
        static bool isValidArguments(string sIPAddress, int nPort, int nId1, int nId2, int nId3)
        {
            bool isValidIpAddress = IPAddress.TryParse(sIPAddress, out _);

            bool isValidPort = nPort > 0 && nPort <= 65535;
            bool isValidId1 = nId1 >= 0 && nId1 <= 255;
            bool isValidId2 = nId2 >= 0 && nId2 <= 255;
            bool isValidId3 = nId3 >= 0 && nId3 <= 255;

            return (isValidIpAddress && isValidPort && isValidId1 && isValidId2 && isValidId3);
        }
    }
}
