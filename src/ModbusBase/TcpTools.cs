/*
 * Opens a TCP connection with a time limit and supplies small helpers that compare integers, close
 * objects while ignoring errors, and throw exceptions with formatted messages. ConnectWithTimeout
 * uses Thrower to signal a timeout and Disposer to close the client when connecting fails.
 */
using System;
using System.Net.Sockets;

namespace BIMS_HardwareDevice.ModbusBase
{
    static class TcpTools
    {
        public static TcpClient ConnectWithTimeout(string host, int port, int timeout)
        {
            TcpClient client = new TcpClient();
            try
            {
                IAsyncResult result = client.BeginConnect(host, port, null, null);
                // Waits up to timeout milliseconds for the connect to finish. If the time runs
                // out, Thrower raises an exception, and the catch below closes the client and
                // rethrows it.
                if (!result.AsyncWaitHandle.WaitOne(timeout, true))
                    Thrower.Throw("Timeout connecting to {0}:{1}", host, port);
                // EndConnect completes the attempt and raises any connection error, which also
                // reaches the catch.
                client.EndConnect(result);
                return client;
            }
            catch (Exception)
            {
                // The client is closed before the failure is passed on.
                Disposer.Dispose(client);
                throw;
            }
        }
    }

    static class Assert
    {
        public static void Equal(int a, int b, string format)
        {
            // The format receives a as {0} and b as {1}, and the other overload also passes the
            // index i as {2}.
            if (a != b)
                throw new Exception(string.Format(format, a, b));
        }

        public static void Equal(int a, int b, int i, string format)
        {
            if (a != b)
                throw new Exception(string.Format(format, a, b, i));
        }
    }

    static class Disposer
    {
        public static void Dispose(IDisposable closeable)
        {
            try
            {
                // A null argument is ignored, and any exception from Dispose is swallowed, so
                // cleanup does not throw to the caller.
                if (null != closeable)
                    closeable.Dispose();
            }
            catch (Exception)
            {
            }
        }

        public static void Close(TcpListener closeable)
        {
            try
            {
                if (null != closeable)
                    closeable.Stop();
            }
            catch (Exception)
            {
            }
        }
    }

    static class Thrower
    {
        public static void Throw(string format, params object[] args)
        {
            string message = format;
            // Without args the format is used as the message unchanged, so braces in it are not
            // parsed.
            if (args.Length > 0)
            {
                message = string.Format(format, args);
            }
            throw new Exception(message);
        }

        public static void Throw(Exception inner, string format, params object[] args)
        {
            string message = format;
            if (args.Length > 0)
            {
                message = string.Format(format, args);
            }
            throw new Exception(message, inner);
        }
    }
}
