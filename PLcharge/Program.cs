/*
 * Turns positional command-line arguments into a POSLink PaymentRequest, runs it through
 * PosLink.ProcessTrans, and writes a one-line result or error message to the file named by
 * args[4]. The first five arguments are tender type, transaction type, amount, ECR reference and
 * output path. Later arguments are read by position, and their meaning depends on the transaction
 * type and on how many arguments were given. Most outcomes are reported only through that output
 * file, so a caller must read it rather than rely on the exit code.
 */
using System;
using System.IO;
using System.Linq;
using POSLink; //Direct integration for Windows/NET with the POSLink Library.

namespace PLcharge
{
    class Program
    {
        static void Main(string[] args)
        {
            // Ensure we receive the right number of command line arguments.
            if (args.Length < 5)
            {
                Console.WriteLine("ERROR: Invalid number of parameters.");
                // With fewer than five arguments the output path may not exist, so the message
                // goes to the console and the exit code is the argument count (0 to 4).
                System.Environment.Exit(args.Length);
            }

            // Needed so POSLink knows where to load .INI file from.
            string dir = @"C:\ACULOCAL";
            try
            {
                System.IO.Directory.SetCurrentDirectory(dir);
            }
            catch (System.IO.DirectoryNotFoundException e)
            {
                // The failure is only printed, and execution continues in whatever directory was
                // current before.
                Console.WriteLine("The specified directory does not exist. {0}", e);
            }

            // Tender Type
            int TenderType = 0;
            // TryParse leaves 0 when the text is not numeric, so unparsable input is rejected the
            // same way as a literal "0".
            Int32.TryParse(args[0], out TenderType);
            if (0 == TenderType)
            {
                //invalid PaymentRequest;
                System.IO.File.WriteAllText(args[4], "ERROR: Invalid tender type.");
                // The exit code is 0 here too, so success and this error can only be told apart by
                // the file contents.
                System.Environment.Exit(0);
            }

            // Tran Type
            int TransType = 0;
            Int32.TryParse(args[1], out TransType);
            if (0 == TransType)
            {
                //invalid PaymentRequest;
                System.IO.File.WriteAllText(args[4], "ERROR: Invalid trans type.");
                System.Environment.Exit(0);
            }

            string signatureCapture = "N";
            // So that we can capture FORCE signature, we use TenderTypes 11+.
            if (TenderType > 10)
            {
                // We do not want to capture a signature on an EMVVoid/EMVReturn.
                if (6 != TransType)
                {
                    signatureCapture = "Y";
                }
                // Values above 10 carry a signature flag. For example, tender 12 with trans type 2
                // becomes tender 2 with signatureCapture "Y", while tender 12 with trans type 6
                // becomes tender 2 with "N".
                TenderType -= 10;
            }
            
            PosLink pl = new PosLink();
            ProcessTransResult ptResult = new ProcessTransResult();
            PaymentRequest pr = new PaymentRequest();

            //Set up payment request.
            pr.TenderType = TenderType;
            pr.TransType = TransType;

            // Convert to cents
            string input = args[2];
            if (input == "")
            {
                pr.Amount = "";
            }
            else
            {
                // Parses with the invariant culture, so "." is the decimal separator whatever the
                // machine locale. For example, "12.50" becomes 1250 cents. Non-numeric text throws
                // FormatException, which ends the program before anything is written to the output
                // file.
                pr.Amount = Convert.ToString(Math.Round(Convert.ToDouble(input, System.Globalization.CultureInfo.InvariantCulture) * 100));
            }

            // Strip decimal place etc., from amount for VOIDS.
            if (4 == TransType)
            {
                // For trans type 4, any amount given in args[2] is discarded.
                pr.Amount = "";
            }

            // Set ECR Reference
            if (args[3].Length > 0)
            {
                pr.ECRRefNum = args[3];
            }
            // Trans type 6 reads args[5] unconditionally, so callers must pass at least six
            // arguments for it. ExtData is taken from args[6] only when exactly seven are given.
            if (6 == TransType)
            {
                // ForcePost, set the PG-Established Auth Code
                pr.AuthCode = args[5];

                if (args.Length == 7)
                {
                    pr.ExtData = args[6];
                }
            }

            // EMVVoid and 5 params (NO ExtData)
            if (args.Length == 6 && 4 == TransType)
            {
                // With six arguments and trans type 4, args[5] is the original reference number.
                pr.OrigRefNum = args[5];
            }

            // Zip/PostalCode and StreetAddress
            // EMVReturn, Refnum and ExtData
            if (8 == args.Length)
            {
                // With eight arguments and trans type 4, args[6] is ignored. For trans type 3, Zip
                // and Street are skipped, but ExtData is still taken from args[7].
                if (4 == TransType)
                {
                    pr.OrigRefNum = args[5];
                    pr.ExtData = args[7];
                }
                else
                {
                    if (3 != TransType)
                    {
                        pr.Zip = args[5];
                        pr.Street = args[6];
                    }
                    pr.ExtData = args[7];
                }
            }

            // Needed to ask for a signature.
            //ExtData string, we need to append SignatureCapture on ExtData.
            //"<SignatureCapture>1</SignatureCapture>"
            if ("Y" == signatureCapture)
            {
                // Appends to whatever ExtData already holds. If nothing set it, C# string
                // concatenation treats null as empty, so the field becomes just the tag.
                pr.ExtData += "<SignatureCapture>1</SignatureCapture>";
            }

            pl.PaymentRequest = pr;
            ptResult = pl.ProcessTrans();
            
            string outputstr = "";
            if (ptResult.Code == ProcessTransResultCode.OK)
            {
                PaymentResponse pgPaymentResponse = pl.PaymentResponse;
            
                // A response object with a null ResultCode is reported the same way as a missing
                // response.
                if (pgPaymentResponse != null && pgPaymentResponse.ResultCode != null)
                {
                    outputstr = "ResultCode: " + pgPaymentResponse.ResultCode +
                                ",ResultTxt: " + pgPaymentResponse.ResultTxt +
                                ",RefNum: " + pgPaymentResponse.RefNum +
                                ",RawResponse: " + pgPaymentResponse.RawResponse +
                                ",AvsResponse: " + pgPaymentResponse.AvsResponse +
                                ",CvResponse: " + pgPaymentResponse.CvResponse +
                                ",Timestamp: " + pgPaymentResponse.Timestamp +
                                ",HostCode: " + pgPaymentResponse.HostCode +
                                ",RequestedAmount: " + pgPaymentResponse.RequestedAmount +
                                ",ApprovedAmount: " + pgPaymentResponse.ApprovedAmount +
                                ",RemainingBalance: " + pgPaymentResponse.RemainingBalance +
                                ",ExtraBalance: " + pgPaymentResponse.ExtraBalance +
                                ",HostResponse: " + pgPaymentResponse.HostResponse +
                                ",BogusAccountNum: " + pgPaymentResponse.BogusAccountNum +
                                ",CardType: " + pgPaymentResponse.CardType +
                                ",Message: " + pgPaymentResponse.Message +
                                ",ExtData: " + pgPaymentResponse.ExtData +
                                ",AuthCode: " + pgPaymentResponse.AuthCode;
                }
                else
                {
                    outputstr = "ERROR: Unknown error: pg.PaymentResponse is null.";
                }
            }
            else if (ptResult.Code == ProcessTransResultCode.TimeOut)
            {
                outputstr = "ERROR: Action Timeout.";
            }
            else
            {
                outputstr = "ERROR: Error Processing Payment. " + ptResult.Msg;
            }

            // WriteAllText replaces any existing content, so the file always holds only this run's
            // result.
            System.IO.File.WriteAllText(args[4], outputstr);
        }
    }
}
