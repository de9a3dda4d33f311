// Sustituto simple de la controladora de puertas OBREREN (un dispositivo que esta maquina no tiene).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace ObrerenController
{
    class Program
    {
        static void Main(string[] args)                         // Se recibe: PORT | id1 | id2 | id3
        {
            int nPort = int.Parse(args[0]);
            byte[] ids = { byte.Parse(args[1]), byte.Parse(args[2]), byte.Parse(args[3]) };
            CRC16calc crc16calc = new CRC16calc(InitialCrcValue.NonZero2);

            TcpListener listener = new TcpListener(IPAddress.Loopback, nPort);
            listener.Start();
            Console.WriteLine("Controladora OBREREN escuchando en 127.0.0.1:" + nPort);

            while (true)
            {
                using (TcpClient tcpClient = listener.AcceptTcpClient())
                {
                    try
                    {
                        NetworkStream ns = tcpClient.GetStream();
                        byte[] command = new byte[11];
                        while (ns.ReadAtLeast(command, 11, false) == 11)
                        {
                            byte[] checksum = crc16calc.ComputeChecksumBytes(command[1..8]);
                            bool bAccepted = command[0] == 0x21 && command[10] == 0x0a
                                && command[1] == ids[0] && command[2] == ids[1] && command[3] == ids[2]
                                && command[8] == checksum[1] && command[9] == checksum[0];

                            ns.Write(new byte[] { 0x21, command[1], command[2], command[3], (byte)(bAccepted ? 0xff : 0x00), 0x0a }, 0, 6);
                            Console.WriteLine("Trama seq " + command[7] + (bAccepted ? " aceptada." : " rechazada."));
                        }
                    }
                    catch (IOException ex)
                    {
                        Console.WriteLine("Conexion cerrada: " + ex.Message);
                    }
                }
            }
        }
    }
}
