using System;
using System.IO.Ports;

namespace Console_App
{
    class Serial
    {

        private static SerialPort Port;
        /// <summary>
        /// Ring buffer of 4096 bytes shared between threads: the reading thread advances the write
        /// index, the consumer advances the read index, and equal indices mean empty.
        /// </summary>
        static byte[] lineBuffer = new byte[4096];
        static volatile int lineBuf_writeCount = 0;
        static volatile int lineBuf_readCount = 0;
        
        public void PortInit()
        {
            try
            {
                Port = new SerialPort();
                Port.PortName = "COM19";
                Port.BaudRate = 5000000;
                Port.Open();
            }
            catch
            {
                Console.WriteLine("Port Error!!!");
                return;
            }
            Console.WriteLine("Port: {0}", Port.IsOpen);
        }

        public void Read()
        {
            // Never returns, so it is started on its own thread.
            while (true)
            {
                ReadFromSerial();
            }
        }

        public void ReadFromSerial()
        {
            // Returns without reading when PortInit could not open the port.
            if (!Port.IsOpen) return;
            // Leaves the bytes in the port while the buffer is full, so the writer never laps the
            // reader; the read index may stand at 4096 for a moment before it wraps.
            if ((lineBuf_writeCount + 1) % 4096 == lineBuf_readCount % 4096) return;
            if (Port.BytesToRead > 0)
            {
                byte data = (byte)Port.ReadByte();
                
                lineBuffer[lineBuf_writeCount] = data;
                lineBuf_writeCount++;
                // Wraps after index 4095, so the 4097th byte lands at index 0.
                if (lineBuf_writeCount > 4095) lineBuf_writeCount = 0;
                
            }
        }

        public bool NewInBuffer()
        {
            // True whenever the read index lags the write index.
            return !(lineBuf_readCount == lineBuf_writeCount);
        }

        public byte ReadFromBuffer()
        {
            byte tmp = lineBuffer[lineBuf_readCount];
            lineBuf_readCount++;
            if (lineBuf_readCount > 4095) lineBuf_readCount = 0;
            return tmp;
        }
    }
}
