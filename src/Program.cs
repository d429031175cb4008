/*
 * Receives a serial byte stream, pairs bytes into 16-bit words and writes each word as a CSV row
 * to a file named from the current tick count. A second thread fills Serial's ring buffer while
 * this loop drains it, redraws a byte counter and exits when e is entered.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace Console_App
{
    class Program
    {
        /// <summary>
        /// Bits 15 to 11 give the address, bit 10 a flag and bits 0 to 9 the value; for example
        /// 0x0C05 writes 1;1;5.
        /// </summary>
        static void SaveData(StreamWriter sw, ushort data)
        {
            byte adr = (byte)(data >> 11);
            ushort value = (ushort) (data & 0x3FF);
            int dataInvalid = (data & 0x400) >> 10;

            sw.Write(adr);
            sw.Write(";");
            sw.Write(dataInvalid);
            sw.Write(";");
            sw.Write(value);
            sw.WriteLine("");
        }


        static void Main(string[] args)
        {
            String input;
            long numOfBytes = 0;
            Boolean processingLSB = false;
            ushort data10b = 0;
            Console.WriteLine("App Start"); 
            Serial serial = new Serial();


            String path = (DateTime.Now.Ticks).ToString() + ".csv";

            StreamWriter file;

            try
            {
                file = new StreamWriter(path);
                Console.WriteLine("Filename: " + path);
            }
            catch
            {
                Console.WriteLine("File Error");
                return;
            }

            // If the port fails to open, the read thread's reads return at once and nothing
            // arrives.
            serial.PortInit();

            var readThread = new Thread(serial.Read);
            readThread.Start();


            while (true)
            {
                // Takes every byte waiting before the slower redraw below.
                while (serial.NewInBuffer())
                {
                    byte character = serial.ReadFromBuffer();

                    // processingLSB starts false, so the first byte is taken as the high byte; a
                    // row is saved once the low byte arrives.
                    if (processingLSB)
                    {
                        data10b |= character;
                        SaveData(file, data10b);
                    }
                    else
                    {

                        data10b = (ushort) ((character & 0xFF) << 8);
                    }
                    // Counts each byte, so it is twice the number of saved rows.
                    numOfBytes++;
                    processingLSB = !processingLSB;

                }
               
                Console.SetCursorPosition(0, 4);
                Console.WriteLine("Number of received bytes: {0}", numOfBytes);
                Console.Write("\nPress e for end app and save data: ");
                if (Console.KeyAvailable)
                {
                    // ReadLine waits for Enter; any other input is ignored.
                    input = Console.ReadLine();
                    if (input == "e" || input == "E")
                    {
                        // Flush then Close so buffered rows reach the file before Exit ends the
                        // process.
                        file.Flush();
                        file.Close();
                        Environment.Exit(0);
                    } 
                }

            }

        }
    }
}
