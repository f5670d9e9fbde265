using System;
using System.Net.Sockets;


namespace BIMS_HardwareDevice.ModbusBase
{
	class Sample
	{ 
		static void Main(string[] args)
		{
			try
            {
				JYDAM0808_ClientTester client = new JYDAM0808_ClientTester(new TcpClient("192.168.0.125", 503));
				// Keeps Main from returning while the tester's thread polls.
				while(true)
				{

				}
            }
			catch(Exception ex)
            {
				Console.WriteLine(ex.ToString());
            }
		}
	}
}
