using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace Util
{
    public static class FileSystem
    {
        /// <summary>The folder of the program's executable.</summary>
        public static string AssemblyDirectory
            => Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? typeof(FileSystem).Assembly).Location);
    }

    public static class Network
    {
        /// <summary>The first port from <paramref name="preferredPort"/> up that is free on the loopback address, 0 if none is.</summary>
        public static ushort FindFreeTcpPort(ushort preferredPort)
        {
            for (int port = Math.Max((int)preferredPort, 1); port <= ushort.MaxValue; port++)
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                try
                {
                    listener.Start();
                    return (ushort)port;
                }
                catch (SocketException)
                {
                }
                finally
                {
                    listener.Stop();
                }
            }

            return 0;
        }
    }
}
