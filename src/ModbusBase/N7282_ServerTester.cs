/*
 * Runs a TCP listener on this machine's IPv4 address and, for every accepted connection, starts an
 * N7282_ClientTester that polls the connected device as Modbus master on its own thread. Each
 * client tester holds its TcpClient through a socket stream with a 400 ms timeout, so clients run
 * independently of the accept loop and of each other.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BIMS_HardwareDevice.ModbusBase
{
	class N7282_ServerTester
	{
		TcpListener server = null;
		Thread thread = null;
	
		public N7282_ServerTester(int port)
		{
			// The listener binds to the address returned by NetBaseHelper.SeekIPV4, and the port
			// comes from the caller.
			IPAddress localAddr = IPAddress.Parse(BIMS_GlobalHelper.GHelper_NetBase.NetBaseHelper.SeekIPV4());
			server = new TcpListener(localAddr, port);

			thread = new Thread(new ThreadStart(run));
			thread.Start();
		}	
	
		public void run()
		{
			// Start listening for client requests.
			server.Start();

			// Enter the listening loop.
			Console.WriteLine("Server started.");
			while (true)
			{
				try
				{
					// Perform a blocking call to accept requests.
					TcpClient client = server.AcceptTcpClient();
					Console.WriteLine("accept client: {0}", client);

					// The tester is not stored; its constructor starts its own polling thread.
					new N7282_ClientTester(client);
				}
				catch (SocketException e)
				{
					// A failed accept is printed and the loop waits for the next client.
					Console.WriteLine("SocketException: {0}", e);
				}
			}
		}
	}

	class N7282_ClientTester
	{
		TcpClient client = null;
		Thread thread = null;
		ModbusMaster master = null;

        public N7282_ClientTester(TcpClient client)
		{
			this.client = client;
			this.master = new ModbusMaster(new ModbusSocketStream(client, 400), new ModbusTCPProtocol());

			thread = new Thread(new ThreadStart(run));
			thread.Start();
		}

		bool[] Bools(int count, bool value)
		{
			var result = new bool[count];
			for (int i = 0; i < count; i++)
				result[i] = value;
			return result;
		}

		public void run()
		{
			while (true)
			{
				try
				{
					// Reads 2 coils starting at address 116 from unit 0, then pauses 300 ms.
					bool[] coils = master.ReadCoils(0, 116, 2);
					Console.Write("N7282 DOS:[");
					for (int i = 0; i < coils.Length; ++i)
					{
						Console.Write("{0} ", coils[i]);
					}
					Console.WriteLine("]");

					Thread.Sleep(300);
				}
				catch (System.IO.IOException e)
				{
					// An I/O error ends this client's thread and closes its connection; any other
					// exception is logged and polling goes on.
					Console.WriteLine("SocketException: {0}", e);
					Disposer.Dispose(master);
					return;
				}
				catch (Exception e)
				{
					Console.WriteLine("ModbusException: {0}", e);
				}
			}
		}
	}
}
