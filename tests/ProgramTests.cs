/*
 * Tests the program whose entry point lives in the assembly that holds CRC16calc by calling that
 * entry point directly and comparing the text it prints. ControladoraFixture starts the stub
 * controller as a separate dotnet process, on a loopback port picked at run time, with ids 1 2 3.
 * xUnit shares that one process across every test in ProgramTests. One test instead runs its own
 * in-process listener to script the replies. The CRC test checks a fixed vector, independent of
 * any network.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// Arranca el sustituto de la controladora OBREREN (stubs/ObrerenController) con ids 1 2 3 en un puerto libre.
public class ControladoraFixture : IDisposable
{
    public readonly int nPort = FreePort();
    readonly Process controladora;

    public ControladoraFixture()
    {
        controladora = Process.Start(new ProcessStartInfo("dotnet", "ObrerenController.dll " + nPort + " 1 2 3")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true
        });
        // Blocks until the child prints its banner, which the stub does only after
        // listener.Start(), so no test connects before the port is open.
        controladora.StandardOutput.ReadLine();         // "Controladora OBREREN escuchando en ..."
    }

    public static int FreePort()
    {
        // Port 0 makes the OS choose an unused port, and Stop releases it so the caller can bind
        // it.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return nPort;
    }

    public void Dispose()
    {
        // Kill is required because the stub's accept loop never returns on its own.
        controladora.Kill();
        controladora.WaitForExit();
    }
}

// En una sola clase: las pruebas cambian Console.Out y no deben correr en paralelo.
public class ProgramTests : IClassFixture<ControladoraFixture>
{
    readonly int nPort;

    public ProgramTests(ControladoraFixture controladora)
    {
        nPort = controladora.nPort;
    }

    /// <summary>
    /// Swaps Console.Out for a StringWriter, runs Main and restores the writer in finally, so a
    /// throwing run cannot leave output redirected for later tests.
    /// </summary>
    static string Run(params string[] args)
    {
        StringWriter output = new StringWriter();
        TextWriter original = Console.Out;
        Console.SetOut(output);
        try
        {
            // args is wrapped in an object[] so it reaches Main as its single string[] parameter
            // rather than being spread as separate arguments.
            typeof(CRC16calc).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }
        finally
        {
            Console.SetOut(original);
        }
        return output.ToString();
    }

    [Fact]
    public void DesactivarLibreSalida()
    {
        Assert.Equal("[ SUCCESS ] Comando de desactivar libre salida efectuado correctamente a la controladora OBREREN.\n",
            Run("127.0.0.1", nPort.ToString(), "1", "2", "3"));
    }

    [Fact]
    public void RespuestaRechazada()
    {
        string error = "[ ERROR ] Comando de desactivar libre salida no se ha efectuado correctamente a la controladora OBREREN.\n";
        // Id 4 does not match the stub's third id 3, so the stub answers with status 0x00.
        Assert.Equal(error, Run("127.0.0.1", nPort.ToString(), "1", "2", "4"));

        // Una controladora que rechaza la trama seq 1 y acepta la seq 2: el rechazo no se pierde.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task controladora = Task.Run(() =>
        {
            using TcpClient tcpClient = listener.AcceptTcpClient();
            NetworkStream ns = tcpClient.GetStream();
            // Replies copy the stub's 6-byte format (0x21, ids 1 2 3, status, 0x0a), so only the
            // status byte differs between the two frames.
            foreach (byte status in new byte[] { 0x00, 0xff })
            {
                ns.ReadExactly(new byte[11]);
                ns.Write(new byte[] { 0x21, 1, 2, 3, status, 0x0a });
            }
        });
        Assert.Equal(error, Run("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port.ToString(), "1", "2", "3"));
        // ReadExactly blocks for two full 11-byte frames, so Wait returns cleanly only if the
        // program sent both frames; an early close surfaces here as an exception.
        controladora.Wait();
        listener.Stop();
    }

    [Fact]
    public void ErroresDeArgumentos()
    {
        Assert.StartsWith("[ ERROR ] El numero de argumentos es incorrecto.", Run("127.0.0.1", nPort.ToString(), "1", "2"));

        string formato = "[ ERROR ] El formato de los argumentos IP_Address/Port es incorrecto.\n";
        Assert.Equal(formato, Run("127.0.0.1", nPort.ToString(), "1", "2", "256"));
        Assert.Equal(formato, Run("127.0.0.1", "0", "1", "2", "3"));
        Assert.Equal(formato, Run("127.0.0.256", nPort.ToString(), "1", "2", "3"));

        // Nothing listens on a freshly freed port, so the connection fails; only the prefix is
        // checked.
        Assert.StartsWith("[ ERROR ] ", Run("127.0.0.1", ControladoraFixture.FreePort().ToString(), "1", "2", "3"));
    }

    [Fact]
    public void Crc16NonZero2()
    {
        CRC16calc crc16calc = new CRC16calc(InitialCrcValue.NonZero2);
        byte[] bytes = Encoding.ASCII.GetBytes("123456789");

        // With NonZero2, ASCII "123456789" gives 0xE5CC, and ComputeChecksumBytes returns the high
        // byte first.
        Assert.Equal(0xE5CC, crc16calc.ComputeChecksum(bytes));
        Assert.Equal(new byte[] { 0xE5, 0xCC }, crc16calc.ComputeChecksumBytes(bytes));
    }
}
