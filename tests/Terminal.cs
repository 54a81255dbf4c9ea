using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Udiag.Tests
{
    /// <summary>
    /// Listens on 127.0.0.1:5000 in the terminal's place. The connection is closed with a reset, so
    /// that the receive thread of socket ends through its catch.
    /// </summary>
    sealed class Terminal : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 5000);
        TcpClient client;
        NetworkStream stream;

        public Terminal()
        {
            listener.Start();
        }

        public bool Pending()
        {
            return listener.Pending();
        }

        public void Accept()
        {
            client = listener.AcceptTcpClient();
            client.LingerState = new LingerOption(true, 0);
            stream = client.GetStream();
            stream.ReadTimeout = 5000;
        }

        public void Send(string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }

        /// <summary>Closes the connection gracefully, as a terminal that ends the session does.</summary>
        public void Shutdown()
        {
            client.Client.Shutdown(SocketShutdown.Send);
        }

        public string Read(int count)
        {
            byte[] data = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = stream.Read(data, got, count - got);
                if (n == 0)
                    break;
                got += n;
            }
            return Encoding.ASCII.GetString(data, 0, got);
        }

        public void Dispose()
        {
            if (client != null)
                client.Close();
            listener.Stop();
        }

        /// <summary>Runs step until done is true, for at most 30 seconds.</summary>
        public static bool Until(Func<bool> done, Action step)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                if (DateTime.Now > end)
                    return false;
                step();
            }
            return true;
        }

        /// <summary>Links a new socket to this terminal as the main window's timer does.</summary>
        public socket Link()
        {
            socket sock = new socket();
            Assert.True(Until(sock.connectionManager, () => Thread.Sleep(10)));
            sock.thradStart();
            Accept();
            return sock;
        }
    }

    [CollectionDefinition("port 5000", DisableParallelization = true)]
    public class Port5000
    {
    }
}
