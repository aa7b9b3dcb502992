/*
 * Runs one batch transaction on a POSLink terminal from the command line. The first argument is a
 * numeric transaction type and the second is the path of the file that receives the result. Main
 * switches to a fixed working directory, puts the request on the PosLink object and calls
 * ProcessTrans. It then writes either the batch totals or an error message to the output file as
 * one line of text.
 */
using System;
using System.IO;

// Example to call partner's application
// 1. Transfer request data into request file
// 2. Transfer response data from response file

namespace PLbatch {
	class Program {
                static void Main(string[] args)
                {
                    // Check Command Line Argument
                    if (args.Length < 2)
                    {
                    Console.WriteLine("ERROR: Invalid number of parameters.");
                    // The exit code equals the argument count, so no arguments gives 0 and one
                    // argument gives 1; no output file is written because there is no path.
                    System.Environment.Exit(args.Length);
                  }

                    string targetDirectory = @"C:\ACULOCAL";
                    try {
                        // This runs before any file write, so a relative output path resolves
                        // under this directory. If the directory is missing, the message is
                        // printed and the run continues in the existing current directory.
                        System.IO.Directory.SetCurrentDirectory(targetDirectory);
                    } catch (DirectoryNotFoundException e) {
                        Console.WriteLine("The specified directory does not exist. {0}", e);
                    }

                    // Convert input param into trans type
                    int transtype = 0;
                    // A failed parse leaves transtype at 0, so input like "abc" is rejected the
                    // same way as "0". Negative or other nonzero numbers pass through unchecked.
                    Int32.TryParse(args[0], out transtype);
                    if (transtype == 0) {
                        System.IO.File.WriteAllText(args[1], "ERROR: Invalid trans type.");
                        // The error is reported only through the file; the process still exits
                        // with code 0.
                        System.Environment.Exit(0);
                    }

                    // Use Local Payment Service, need to connect POSLink terminal
	            POSLink.PosLink bg = new POSLink.PosLink();

                    // Settle Request Setting
                    POSLink.BatchRequest bReq = new POSLink.BatchRequest();
                    bReq.TransType = transtype;
                    // The request must be attached before ProcessTrans, which reads it from the
                    // PosLink object.
                    bg.BatchRequest = bReq;

                    POSLink.ProcessTransResult result = null;

                    result = bg.ProcessTrans();

                    string resStr = "";
                    // On OK the totals come from bg.BatchResponse. A timeout and any other failure
                    // each get their own error text instead.
                    if (result.Code == POSLink.ProcessTransResultCode.OK)
                      {
                        POSLink.BatchResponse bRes = bg.BatchResponse;
                        if( bRes != null )
                        {
                          // A response with a null ResultCode is treated the same as a missing
                          // response.
                          if (bRes.ResultCode != null)
                          {
                            // The fields go out in a fixed order as "Name: value" pairs joined by
                            // commas, for example "ResultCode: x,ResultTxt: y,...", ending with
                            // ExtData and no trailing comma.
                            resStr = "ResultCode: " + bRes.ResultCode + ","
                                   + "ResultTxt: " + bRes.ResultTxt + ","
                                   + "CreditCount: " + bRes.CreditCount + ","
                                   + "CreditAmount: " + bRes.CreditAmount + ","
                                   + "DebitCount: " + bRes.DebitCount + ","
                                   + "DebitAmount: " + bRes.DebitAmount + ","
                                   + "EBTCount: " + bRes.EBTCount + ","
                                   + "EBTAmount: " + bRes.EBTAmount + ","
                                   + "GiftCount: " + bRes.GiftCount + ","
                                   + "GiftAmount: " + bRes.GiftAmount + ","
                                   + "LoyaltyCount: " + bRes.LoyaltyCount + ","
                                   + "LoyaltyAmount: " + bRes.LoyaltyAmount + ","
                                   + "CashCount: " + bRes.CashCount + ","
                                   + "CashAmount: " + bRes.CashAmount + ","
                                   + "CHECKCount: " + bRes.CHECKCount + ","
                                   + "CHECKAmount: " + bRes.CHECKAmount + ","
                                   + "Timestamp: " + bRes.Timestamp + ","
                                   + "TID: " + bRes.TID + ","
                                   + "MID: " + bRes.MID + ","
                                   + "HostTraceNum: " + bRes.HostTraceNum + ","
                                   + "BatchNum: " + bRes.BatchNum + ","
                                   + "AuthCode: " + bRes.AuthCode + ","
                                   + "HostCode: " + bRes.HostCode + ","
                                   + "HostResponse: " + bRes.HostResponse + ","
                                   + "Message: " + bRes.Message + ","
                                   + "ExtData: " + bRes.ExtData;
                          }
                          else
                          {
                            resStr = "ERROR: Unknown error: bg.PaymentResponse is null.";
                          }
                        }
                        else
                        {
                          resStr = "ERROR: Unknown error: bg.PaymentResponse is null.";
                        }
                      }
                      else if (result.Code == POSLink.ProcessTransResultCode.DEVICE_TIMEOUT)
                      {
                          resStr = "ERROR: Action Timeout.";
                      }
                      else
                      {
                        // The library's message is appended so the caller can see why the failure
                        // happened.
                        resStr = "ERROR: Error Processing Payment. " + result.Msg;
                      }

                      // Output back to file
                      System.IO.File.WriteAllText(args[1], resStr);
                }
	}
}
