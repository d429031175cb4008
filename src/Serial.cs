/*
 * Holds a 4096-byte ring buffer shared by two threads: a reader thread moves bytes from the serial
 * port into it one at a time, and the main thread drains it. Only the reader moves the write index
 * and only the consumer moves the read index, and equal indexes mean empty.
 */
using System;
using System.IO.Ports;

namespace Console_App
{
    class Serial
    {

        private static SerialPort Port;
        static byte[] lineBuffer = new byte[4096];
        static volatile int lineBuf_writeIndex = 0;
        static volatile int lineBuf_readIndex = 0;
        
        /// <summary>
        /// Opens a fixed port at 5,000,000 baud; on failure it only prints a message and returns.
        /// </summary>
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

        /// <summary>
        /// Runs on the thread Main starts, polling the port without pause for the life of the
        /// process.
        /// </summary>
        public void Read()
        {
            while (true)
            {
                ReadFromSerial();
            }
        }

        public void ReadFromSerial()
        {
            if (!Port.IsOpen) return;
            // Leaves the bytes in the port while the buffer is full, so the writer never laps the
            // reader; the read index may stand at 4096 for a moment before it wraps.
            if ((lineBuf_writeIndex + 1) % 4096 == lineBuf_readIndex % 4096) return;
            if (Port.BytesToRead > 0)
            {
                // One slot is always left empty, so at most 4095 bytes are held at once.
                lineBuffer[lineBuf_writeIndex] = (byte)Port.ReadByte();
                lineBuf_writeIndex++;
                if (lineBuf_writeIndex > 4095) lineBuf_writeIndex = 0;
                
            }
        }

        public bool NewInBuffer()
        {
            return !(lineBuf_readIndex == lineBuf_writeIndex);
        }

        public byte ReadFromBuffer()
        {
            // Callers test NewInBuffer first, as Main does.
            byte tmp = lineBuffer[lineBuf_readIndex];
            lineBuf_readIndex++;
            if (lineBuf_readIndex > 4095) lineBuf_readIndex = 0;
            return tmp;
        }
    }
}
