/*
 * Sends one payment transaction through the POSLink library and writes a one-line result to a
 * file. It expects six arguments: tender type, transaction type, amount, ECR reference number,
 * original reference number and output file path. After switching to a fixed working directory, it
 * validates the two numeric type codes and builds a PaymentRequest. It then runs ProcessTrans and
 * writes either the response fields or an error message to the output file.
 */
using System;
using System.IO;
using POSLink;

namespace PLadjchg
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.WriteLine("ERROR: Invalid number of parameters.");
                // The output path args[5] may not exist yet, so this error goes to the console and
                // the exit code is the number of arguments received.
                Environment.Exit(args.Length);
            }

            string currDir = "C:\\ACULOCAL";
            // Specify the directory you want to manipulate.
            try
            {
                // A missing directory is only logged and execution continues in the current
                // directory; other exceptions from this call are not caught.
                System.IO.Directory.SetCurrentDirectory(currDir);
            }
            catch (System.IO.DirectoryNotFoundException e)
            {
                Console.WriteLine("The specified directory does not exist. {0}", e);
            }



            int tenderArg = 0;
            // TryParse leaves 0 on failure, so both non-numeric input and a literal "0" are
            // rejected here, with the error written to the output file and exit code 0.
            Int32.TryParse(args[0], out tenderArg);
            if (tenderArg == 0)
            {
                File.WriteAllText(@args[5], "ERROR: Invalid tender type.");
                Environment.Exit(0);
            }

            int transArg = 0;
            Int32.TryParse(args[1], out transArg);
            if (transArg == 0)
            {
                File.WriteAllText(@args[5], "ERROR: Invalid trans type.");
                Environment.Exit(0);
            }

            PosLink pl = new PosLink();
            ProcessTransResult ptr = new ProcessTransResult();

            var pg = new PaymentRequest();

            pg.TenderType = tenderArg;
            pg.TransType = transArg;

            String myAmount = args[2];
            if (myAmount == "")
            {
                pg.Amount = "";
            }
            else
            {
                // The amount is parsed with invariant culture (dot decimal) and sent in cents,
                // e.g. "12.34" becomes "1234"; a non-numeric amount throws here uncaught.
                pg.Amount = Convert.ToString(Math.Round(Convert.ToDouble(myAmount, System.Globalization.CultureInfo.InvariantCulture) * 100));
            }



            // Empty reference arguments leave these request properties unset.
            if (args[4].Length > 0)
            {
                pg.OrigRefNum = args[4];
            }
            if (args[3].Length > 0)
            {
                pg.ECRRefNum = args[3];
            }


            pl.PaymentRequest = pg;

            ptr = pl.ProcessTrans();

            string myResults = "";

            if (ptr.Code == ProcessTransResultCode.OK)
            {
                PaymentResponse pr = pl.PaymentResponse;

                if (pr != null && pr.ResultCode != null)
                {
                    // Comma-separated "Name: value" pairs; null fields concatenate as empty text.
                    myResults = "ResultCode: " + pr.ResultCode + "," +
                    "ResultTxt: " + pr.ResultTxt + "," +
                    "RefNum: " + pr.RefNum + "," +
                    "RawResponse: " + pr.RawResponse + "," +
                    "AvsResponse: " + pr.AvsResponse + "," +
                    "CvResponse: " + pr.CvResponse + "," +
                    "Timestamp: " + pr.Timestamp + "," +
                    "HostCode: " + pr.HostCode + "," +
                    "RequestedAmount: " + pr.RequestedAmount + "," +
                    "ApprovedAmount: " + pr.ApprovedAmount + "," +
                    "RemainingBalance: " + pr.RemainingBalance + "," +
                    "ExtraBalance: " + pr.ExtraBalance + "," +
                    "HostResponse: " + pr.HostResponse + "," +
                    "BogusAccountNum: " + pr.BogusAccountNum + "," +
                    "CardType: " + pr.CardType + "," +
                    "Message: " + pr.Message + "," +
                    "ExtData: " + pr.ExtData + "," +
                    "AuthCode: " + pr.AuthCode;
                }
                else
                {
                    myResults = "ERROR: Unknown error: pg.PaymentResponse is null.";
                }
            }
            else if (ptr.Code == ProcessTransResultCode.TimeOut)
            {
                myResults = "ERROR: Action Timeout.";
            }
            else
            {
                myResults = "ERROR: Error Processing Payment. " + ptr.Msg;
            }

            // Overwrites any existing file; every path reaching here exits with code 0.
            File.WriteAllText(@args[5], myResults);
        }
    }
}
