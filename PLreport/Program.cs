/*
 * Sends one report request to the payment terminal through the POSLink library and writes the
 * outcome to the file named by the fifth argument. Main runs straight through: it checks the
 * arguments, changes the working directory, builds the request from the numeric arguments, and
 * makes a single ProcessTrans call. The result becomes either a comma-joined list of response
 * fields or a single line starting with ERROR.
 */
using System;
using System.IO;
using POSLink;

namespace PLreport
{
    /// <summary>
    /// Requests a report from the terminal and writes the result to a file.<br/>
    /// Arguments: TransType EDCType SearchType SearchValue OutputFile<br/>
    /// </summary>
    internal class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("ERROR: Invalid number of parameters.");
                // The exit code is the argument count, so three arguments give exit code 3, and no
                // file is written because there is no output path.
                Environment.Exit(args.Length);
            }

            string workingDir = "C:\\ACULOCAL";
            PosLink poslink;
            ReportRequest reportRequest;
            int transType, edcType, searchType;
            ProcessTransResult ptr;
            string output;

            try
            {
                // Only a missing directory is caught. It is logged and the run continues in the
                // current directory, which also affects where a relative output path ends up.
                Directory.SetCurrentDirectory(workingDir);
            }
            catch (DirectoryNotFoundException ex)
            {
                Console.WriteLine("The specified directory does not exist. {0}", ex);
            }

            // instantiate POSLink class object
            poslink = new PosLink();
            // prepare request for ProcessTrans
            reportRequest = new ReportRequest();

            transType = 0;
            // A non-numeric argument fails TryParse, which sets the out value to 0, so that
            // setting is sent as 0.
            int.TryParse(args[0], out transType);
            edcType = 0;
            int.TryParse(args[1], out edcType);
            searchType = 0;
            int.TryParse(args[2], out searchType);

            reportRequest.EDCType = edcType;
            reportRequest.TransType = transType;

            // Only transaction type 2 uses the search arguments. For search type 2, args[3]
            // becomes the ECR reference number and for 3 the record number. Other search types
            // send no search value.
            if (transType == 2)
            {
                switch (searchType)
                {
                    case 1:
                        break;
                    case 2:
                        reportRequest.ECRRefNum = args[3];
                        break;
                    case 3:
                        reportRequest.RecordNum = args[3];
                        break;
                    default:
                        break;
                }
            }

            poslink.ReportRequest = reportRequest;  // assign the request to the property

            ptr = poslink.ProcessTrans();    // send the report request to POSLink

            output = "";

            // The result code picks one of three output forms: response fields, timeout message,
            // or the error text from ptr.Msg.
            if (ptr.Code == ProcessTransResultCode.OK)
            {
                ReportResponse recData = poslink.ReportResponse;

                // A response with a null ResultCode is reported the same way as a missing
                // response.
                if (recData != null && recData.ResultCode != null)
                {
                    // Slot 21 stays null when ExtData is null. string.Join writes it as empty, so
                    // the line keeps 23 positions, as in "DebitAmount: 5,,TransTotal: 9".
                    string[] fields = new string[23];
                    fields[0] = "ResultCode: " + recData.ResultCode;
                    fields[1] = "ResultTxt: " + recData.ResultTxt;
                    fields[2] = "EDCType: " + recData.EDCType;
                    fields[3] = "TotalRecord: " + recData.TotalRecord;
                    fields[4] = "RecordNumber: " + recData.RecordNumber;
                    fields[5] = "PaymentType: " + recData.PaymentType;
                    fields[6] = "BatchNum: " + recData.BatchNum;
                    fields[7] = "AuthCode: " + recData.AuthCode;
                    fields[8] = "HostCode: " + recData.HostCode;
                    fields[9] = "HostResponse: " + recData.HostResponse;
                    fields[10] = "Message: " + recData.Message;
                    fields[11] = "ApprovedAmount: " + recData.ApprovedAmount;
                    fields[12] = "BogusAccountNum: " + recData.BogusAccountNum;
                    fields[13] = "CardType: " + recData.CardType;
                    fields[14] = "RefNum: " + recData.RefNum;
                    fields[15] = "ECRRefNum: " + recData.ECRRefNum;
                    fields[16] = "Timestamp: " + recData.Timestamp;
                    fields[17] = "CreditCount: " + recData.CreditCount;
                    fields[18] = "CreditAmount: " + recData.CreditAmount;
                    fields[19] = "DebitCount: " + recData.DebitCount;
                    fields[20] = "DebitAmount: " + recData.DebitAmount;
                    if (recData.ExtData != null)
                    {
                        fields[21] = "ExtData: " + recData.ExtData;
                    }
                    fields[22] = "TransTotal: " + recData.TransTotal;
                    output = string.Join(",", fields);
                }
                else
                {
                    output = "ERROR: Unknown error: rg.ReportResponse is null.";
                }
            }
            else if (ptr.Code == ProcessTransResultCode.TimeOut)
            {
                output = "ERROR: Action Timeout.";
            }
            else // ERROR
            {
                output = "ERROR: Error Processing Report. " + ptr.Msg;
            }

            // WriteAllText replaces any existing file. A relative path resolves against the
            // working directory set earlier.
            File.WriteAllText(args[4], output);
        }
    }
}
