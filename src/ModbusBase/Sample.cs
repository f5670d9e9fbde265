/*
 * Starts one tester chosen from the command-line arguments, then spins forever so the process
 * keeps running while the tester threads poll.
 */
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
				// BIMS_HardwareDevice.exe [host [port]] | n7282 <port> | ma7104c <serial-port> <baud>
				if (args.Length > 1 && args[0] == "n7282")
					new N7282_ServerTester(int.Parse(args[1]));
				else if (args.Length > 2 && args[0] == "ma7104c")
					new MA7104C_Tester(args[1], int.Parse(args[2]));
				else
					new JYDAM0808_ClientTester(new TcpClient(args.Length > 0 ? args[0] : "192.168.0.125", args.Length > 1 ? int.Parse(args[1]) : 503));
				while(true)
				{

				}
            }
			catch(Exception ex)
            {
				// Errors while starting a tester, such as a non-numeric port or a failed
				// connection, are printed and Main returns.
				Console.WriteLine(ex.ToString());
            }
		}
	}
}
