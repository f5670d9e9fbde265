/*
 * Opens a serial port and polls a device over Modbus RTU on its own thread, printing two register
 * blocks per cycle. The stream's 100 ms timeout applies to both reads and writes.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace BIMS_HardwareDevice.ModbusBase
{
	class MA7104C_Tester
	{
		Thread thread = null;
		ModbusMaster master = null;

		public MA7104C_Tester(string port, int baudrate)
		{
			SerialPort serial = new SerialPort(port);
			serial.BaudRate = baudrate;
			serial.Open();
			this.master = new ModbusMaster(new ModbusSerialStream(serial, 100), new ModbusRTUProtocol());

			thread = new Thread(new ThreadStart(run));
			thread.Start();
		}

		public void run()
		{
			while (true)
			{
				try
				{
					// Reads eight holding registers from address 700 on unit 1 and turns them into
					// floats with ModbusHelper.UshortToFloats.
					ushort[] regs = master.ReadHoldingRegisters(1, 700, 8);
					float[] floats = ModbusHelper.UshortToFloats(regs);
					Console.Write("MA7104C floats:[");
					for (int i = 0; i < floats.Length; ++i)
					{
						Console.Write("{0} ", floats[i]);
					}
					Console.WriteLine("]");

					// Reads four registers from address 724 and prints them as raw numbers; the
					// cycle then pauses 100 ms.
					regs = master.ReadHoldingRegisters(1, 704+20, 4);
					Console.Write("MA7104C numbers:[");
					for (int i=0; i<regs.Length; ++i)
					{
						Console.Write("{0} ", regs[i]);
					}
					Console.WriteLine("]");

					Thread.Sleep(100);
				}
				catch (System.IO.IOException e)
				{
					// An I/O error ends the polling thread and closes the port; any other exception
					// is logged and the next poll follows.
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
