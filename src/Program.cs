using System;
using System.Collections.Generic;
using Pma5110Keyfob.UsbCommunication;

namespace Pma5110Keyfob
{
    /// <summary>
    /// Lists the attached boards, opens one and prints each interrupt of its radio chip until
    /// Enter is pressed.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The first argument, when given, is the serial number of the board to open; else the
        /// first board found is opened. Returns 1 when there is no such board.
        /// </summary>
        private static Int32 Main(String[] args)
        {
            IList<Tda5230Device> devices = Tda5230Device.GetDevices();
            Tda5230Device device = null;

            foreach (Tda5230Device item in devices)
            {
                Console.WriteLine("{0}  {1}  {2}", item.SerialNumber, item.Description, item.BoardType);
                if (device == null && (args.Length == 0 || item.SerialNumber == args[0]))
                {
                    device = item;
                }
            }

            if (device == null)
            {
                Console.Error.WriteLine(args.Length == 0 ? "No board found." : String.Format("No board has the serial number {0}.", args[0]));
                return 1;
            }

            device.Open();
            try
            {
                device.ResetTda5230();
                device.TdaInterruptReceived += OnTdaInterruptReceived;
                Console.WriteLine("Board {0} is open; press Enter to close it.", device.SerialNumber);
                Console.ReadLine();
            }
            finally
            {
                device.Close();
            }

            // Close leaves the interrupt thread to end on its own within a second. Returning from
            // Main would make Mono abort it, and its handler would show a message box; Exit does
            // not.
            Environment.Exit(0);
            return 0;
        }

        private static void OnTdaInterruptReceived(Object sender, TdaInterruptEventArgs e)
        {
            Console.WriteLine("Interrupt: status 0x{0:X2}, FIFO status {1}, FIFO {2}", e.Status, e.FifoStatus, BitConverter.ToString(e.FifoData).Replace('-', ' '));
        }
    }
}
