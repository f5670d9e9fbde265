/*
 * Polls an eight-input device over Modbus TCP on its own thread and prints the input states to the
 * console. The constructor wraps the connected TcpClient in a socket stream with a 400 ms timeout
 * and starts run at once.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace BIMS_HardwareDevice.ModbusBase
{
	class JYDAM0808_ClientTester
	{
		TcpClient client = null;
		Thread thread = null;
		ModbusMaster master = null;

        public JYDAM0808_ClientTester(TcpClient client)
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

		/// <summary>
		/// Each element is true when Random.Next(1, 9), which yields 1 to 8, is even, so 2, 4, 6 or
		/// 8 give true.
		/// </summary>
		bool[] Bools(int count)
		{
			Random m_random= new Random();
			var result = new bool[count];
			for (int i = 0; i < count; i++)
				result[i] = (m_random.Next(1, 9) % 2) == 0 ? true : false;
			return result;
		}
	
		public void run()
		{
			while (true)
			{
				try
				{
					// Reads 8 discrete inputs starting at address 0 from unit 254, then waits 300
					// ms before the next poll.
					bool[] inputs = master.ReadInputs(254, 0, 8);
					Console.Write("JYDAM0808 DI STATUS:[");
					for (int i = 0; i < inputs.Length; ++i)
					{
						Console.Write("{0} ", inputs[i]);
					}
					Console.WriteLine("]");

					Thread.Sleep(300);
				}
				catch (System.IO.IOException e)
				{
					// An I/O error pauses one second and retries on the same connection; any other
					// exception is printed and the loop polls again at once.
					Console.WriteLine("SocketException: {0}", e);
					Thread.Sleep(1000);
				}
				catch (Exception e)
				{
					Console.WriteLine("ModbusException: {0}", e);
				}
			}
		}
	}
}
