using System;
namespace PLComSet
{
    class Program
    {
        static void Main(string[] args)
        {
            if ( args.Length != 5 )
            {
                Console.WriteLine( "ERROR: Invalid number of parameters." );
                return;
            }
            string path = @"C:\ACULOCAL";
            // Set the current directory.
            try
            {
                System.IO.Directory.SetCurrentDirectory( path );
            }
            catch ( System.IO.DirectoryNotFoundException e )
            {
                Console.WriteLine( "The specified directory does not exist. {0}", e );
            }
            POSLink.PosLink Pl = new POSLink.PosLink();
            POSLink.CommSetting Comm = new POSLink.CommSetting();
            Comm.CommType = args[0];
            Comm.TimeOut = args[1];
            if ( args[0] == "UART" ) {
                Comm.SerialPort = args[3];
                Comm.BaudRate = args[2];
            }
            else
            {
                Comm.DestIP = args[2];
                Comm.DestPort = args[3];
            }
            Comm.saveFile();
            Pl.CommSetting = Comm;


            string ResultString = "Success!";

#if DEBUG
            Console.WriteLine( ResultString );
#endif
            System.IO.File.WriteAllText( args[4], ResultString );
        }
    }
}
