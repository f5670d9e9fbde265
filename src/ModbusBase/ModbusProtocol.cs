/*
 * Supplies the Modbus framing layers and byte transports used by ModbusMaster. The RTU and TCP
 * protocols wrap outgoing commands and parse received frames, and the scanner splits a TCP byte
 * stream into whole frames. The serial and socket streams perform timed writes and fixed-length
 * reads, each optionally reporting traffic to a monitor callback. Frame checks are made through
 * Assert.Equal.
 */
using System;

namespace BIMS_HardwareDevice.ModbusBase
{
	public class ModbusRTUProtocol: IModbusProtocol
	{
		public IModbusWrapper Wrap(IModbusCommand wrapped)
		{
			return new ModbusRTUWrapper(wrapped);
		}

		public IModbusWrapper Parse(byte[] request, int offset)
		{
			var cmd = ModbusParser.Parse(request, offset);
			// The CRC covers the RequestLength bytes of the parsed command and is compared with
			// the little-endian value stored right after them.
			ushort crc = ModbusHelper.CRC16(request, offset, cmd.RequestLength);
			Assert.Equal(crc, ModbusHelper.GetUShortLittleEndian(request, offset + cmd.RequestLength), "CRC mismatch {0:X4} expected {1:X4}");	
			return new ModbusRTUWrapper(cmd);
		}
	}

	public class ModbusTCPProtocol: IModbusProtocol
	{
		/// <summary>
		/// Next transaction id, shared by all commands wrapped through this instance.
		/// </summary>
		int transactionId = 0;
		private int TransactionId
		{ get { return transactionId; } }

		public IModbusWrapper Wrap(IModbusCommand wrapped)
		{
			// The check comes before the post-increment, so ids run 0 through 65535 and then start
			// again at 0.
			if (transactionId >= 65536) transactionId = 0;	
			return new ModbusTCPWrapper(wrapped, transactionId++);
		}

		public IModbusWrapper Parse(byte[] request, int offset)
		{
			// The command starts after the 6-byte header. The length field at offset 4 must equal
			// RequestLength, and the transaction id is taken from the first two bytes.
			var cmd = ModbusParser.Parse(request, offset + 6);
			Assert.Equal(cmd.RequestLength, ModbusHelper.GetUShort(request, offset + 4), "RequestLength mismatch {0} expected:{1}");
			var transaction = ModbusHelper.GetUShort(request, offset);
			return new ModbusTCPWrapper(cmd, transaction);
		}
	}

	public class ModbusTCPScanner : IModbusScanner
    {
		readonly ModbusTCPProtocol protocol = new ModbusTCPProtocol();
		readonly System.Collections.Generic.List<byte> buffer = new System.Collections.Generic.List<byte>();

        public void Append(byte[] data, int offset, int count)
        {
			for (int i = 0; i < count; ++i) buffer.Add(data[offset + i]);
        }

        /// <summary>
        /// Returns one complete frame or null. Example: if header bytes 4 and 5 give length 6,
        /// nothing is returned until 12 bytes are buffered; those 12 are then removed and parsed,
        /// and any extra bytes stay for the next call.
        /// </summary>
        public IModbusWrapper Scan()
        {

            if (buffer.Count >= 6)
            {
				ushort length = ModbusHelper.GetUShort(buffer[4], buffer[5]);
				if (buffer.Count >= 6 + length)
                {
					var cmd = buffer.GetRange(0, 6 + length).ToArray();
					buffer.RemoveRange(0, 6 + length);
					return protocol.Parse(cmd, 0);
                }
            }
            return null;
        }
	}

	public class ModbusSerialStream: IModbusStream
	{
		readonly System.IO.Ports.SerialPort serialPort;
		/// <summary>
		/// Called with '&gt;' and the full buffer before a write, and with '&lt;' and the count
		/// actually read after a read.
		/// </summary>
		readonly System.Action<char, byte[], int> monitor;

		public ModbusSerialStream(System.IO.Ports.SerialPort serialPort, int timeout, System.Action<char, byte[], int> monitor = null)
		{
			serialPort.ReadTimeout = timeout;
			serialPort.WriteTimeout = timeout;
			this.serialPort = serialPort;

			this.monitor = monitor;
		}

		public void Dispose() 
		{
			Disposer.Dispose(serialPort);
		}

		public void Write(byte[] data)
		{
			if (monitor != null) monitor('>', data, data.Length);
			serialPort.Write(data, 0, data.Length);
		}

		public void Read(byte[] data) 
		{
            // Polls until the buffer is full or ReadTimeout milliseconds pass, sleeping 1 ms
            // whenever nothing is waiting and never asking for more than is available or still
            // needed. Example: 8 bytes are wanted and 5 arrive before the deadline, so t is 5 and
            // the final check compares 5 with 8.
            DateTime timeout = DateTime.Now.AddMilliseconds(serialPort.ReadTimeout);
			int t = 0;
            while (DateTime.Now < timeout && (t < data.Length))
            {
                int ava = serialPort.BytesToRead;
                if (ava == 0) System.Threading.Thread.Sleep(1);
                t += serialPort.Read(data, t, Math.Min(ava, data.Length - t));
            }
			if (monitor != null) monitor('<', data, t);
            Assert.Equal(t, data.Length, "Partial read {0} {1}");
        }
	}

	public class ModbusSocketStream: IModbusStream
	{
		readonly System.Net.Sockets.TcpClient socket;
		readonly System.Action<char, byte[], int> monitor;

		public ModbusSocketStream(System.Net.Sockets.TcpClient socket, int timeout, System.Action<char, byte[], int> monitor = null)
		{
			socket.ReceiveTimeout = timeout;
			socket.SendTimeout = timeout;
			this.monitor = monitor;
			this.socket = socket; 
		}

		public void Dispose() 
		{
			Disposer.Dispose(socket);
		}

		public void Write(byte[] data)
		{
			if (monitor != null) monitor('>', data, data.Length);
			socket.GetStream().Write(data, 0, data.Length);
		}

		public void Read(byte[] data)
		{
			// Uses the same timed polling as the serial stream, with the socket's Available count
			// and ReceiveTimeout.
			DateTime timeout = DateTime.Now.AddMilliseconds(socket.ReceiveTimeout);
			int t = 0;
			while (DateTime.Now < timeout && (t < data.Length))
			{
				int ava = socket.Available;
				if (ava == 0) System.Threading.Thread.Sleep(1);
				t += socket.GetStream().Read(data, t, Math.Min(ava, data.Length - t));
			}
			if (monitor != null) monitor('<', data, t);
			Assert.Equal(t, data.Length, "Partial read {0} {1}");
		}
	}
}
