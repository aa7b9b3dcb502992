/*
 * Asks a POSLink terminal for a signature, saves it under the directory given as the first
 * argument, and writes a one-line outcome to the file named by the second argument. A
 * ManageRequest is attached to a PosLink instance and run through ProcessTrans; on an OK result
 * with a ResultCode, the signature file is passed to ConvertSigToPic with a ".jpg" name.
 */
using System;
using System.Threading;
using POSLink;
using System.IO;



namespace PLgetsig
{
    class Program
    {
        private const int GetSignatureTransType = 5;

        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("ERROR: Invalid number of parameters.");
                // The exit code is the argument count, so it is 0 or 1 here.
                Environment.Exit(args.Length);
            }
            String outfile_path = args[0];


            try
            {
                // Relative paths, including args[1], then resolve inside this directory; a missing
                // directory is only logged and the run goes on.
                Directory.SetCurrentDirectory(outfile_path);
            }
            catch (DirectoryNotFoundException e)
            {
                Console.WriteLine("The specified directory does not exist. {0}", e);
            }



            POSLink.PosLink thePOSLink;

            thePOSLink = new PosLink();

            ManageRequest manageRequest = new POSLink.ManageRequest();

            manageRequest.TransType = GetSignatureTransType;
            manageRequest.SigSavePath = args[0];

            thePOSLink.ManageRequest = manageRequest;


            ProcessTransResult result = thePOSLink.ProcessTrans();


            string message = "";
            if (result.Code == ProcessTransResultCode.OK)
            {
                ManageResponse mg = thePOSLink.ManageResponse;
                if (mg != null && mg.ResultCode != null)
                {
                    // Produces "ResultCode: ...,ResultTxt: ...,SigFileName: ...".
                    message = String.Join(",",
                          "ResultCode: " + mg.ResultCode
                         ,"ResultTxt: " + mg.ResultTxt
                         ,"SigFileName: " + mg.SigFileName
                     ); 

                    String jpg_file = mg.SigFileName;
                    // A returned name "sig1" becomes "sig1.jpg".
                    jpg_file += ".jpg";

                    manageRequest.ConvertSigToPic(mg.SigFileName, "JPG", jpg_file);
                         

                }
                else
                {
                    message = "ERROR: Unknown error: mg.PaymentResponse is null.";
                }

            }

            else if (result.Code == ProcessTransResultCode.TimeOut)
            {
                message = "ERROR: Action Timeout.";
            }
            else
            {
                message = "ERROR: Error Processing Payment. " + result.Msg;
            }

            System.IO.File.WriteAllText(args[1], message);
        }
    }
}
