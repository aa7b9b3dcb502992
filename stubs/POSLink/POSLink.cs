// Replacement for PAX's POSLink .NET library, which no registry serves: only the members
// that the PL programs use, written from their callers. ProcessTrans talks TCP to the
// terminal (see stubs/Terminal): one request per connection, a line with the request's
// class name, a Name=Value line for each member that is set, an empty line; the reply is
// Name=Value lines up to the closed connection.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace POSLink
{
    /// <summary>
    /// Each PosLink call serves one request: ProcessTrans sends the first request field that is
    /// set, checked in the order payment, manage, report, then batch. The settings come from
    /// CommSetting or, when that field is null, from setting.ini in the current folder. The request
    /// goes out as Name=Value text written by Fields.Lines. Fields.Fill parses the reply into a new
    /// response of the matching type. TimeOut is in milliseconds and bounds both the connect and
    /// the read. A manage reply also gets its Stroke lines saved by SaveSignature, which
    /// ConvertSigToPic can later draw.
    /// </summary>
    public enum ProcessTransResultCode
    {
        OK,
        TimeOut,
        DEVICE_TIMEOUT = TimeOut,
        ERROR
    }

    public class ProcessTransResult
    {
        public ProcessTransResultCode Code;
        public string Msg;
    }

    public class CommSetting
    {
        public const string FileName = "setting.ini";
        public string CommType, TimeOut, SerialPort, BaudRate, DestIP, DestPort;

        // Writes the settings INI in the current folder.
        public void saveFile()
        {
            File.WriteAllLines(FileName, new[] { "[CommSetting]" }.Concat(Fields.Lines(this)));
        }
    }

    public class PaymentRequest
    {
        public int TenderType, TransType;
        public string Amount, OrigRefNum, ECRRefNum, AuthCode, ExtData, Zip, Street;
    }

    public class PaymentResponse
    {
        public string ResultCode, ResultTxt, RefNum, RawResponse, AvsResponse, CvResponse, Timestamp,
            HostCode, RequestedAmount, ApprovedAmount, RemainingBalance, ExtraBalance, HostResponse,
            BogusAccountNum, CardType, Message, ExtData, AuthCode;
    }

    public class ManageRequest
    {
        public int TransType;
        public string SigSavePath;

        // Draws the strokes of a signature file (one stroke a line, points "x,y" separated by
        // spaces) black on white and saves the picture in the format named. 0 when saved.
        public int ConvertSigToPic(string sigFile, string format, string outFile)
        {
            try
            {
                var strokes = File.ReadAllLines(sigFile).Select(line => line
                    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Split(',')).Select(p => new Point(int.Parse(p[0]), int.Parse(p[1]))).ToArray())
                    .Where(s => s.Length > 0).ToArray();
                var points = strokes.SelectMany(s => s).ToArray();
                var imageFormat = format.Equals("JPG", StringComparison.OrdinalIgnoreCase) ? ImageFormat.Jpeg
                    : (ImageFormat)typeof(ImageFormat).GetProperty(format, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase).GetValue(null);
                using (var bitmap = new Bitmap(points.Max(p => p.X) + 10, points.Max(p => p.Y) + 10))
                using (var graphics = Graphics.FromImage(bitmap))
                using (var pen = new Pen(Color.Black, 2))
                {
                    graphics.Clear(Color.White);
                    foreach (var stroke in strokes)
                    {
                        if (stroke.Length > 1) graphics.DrawLines(pen, stroke);
                    }
                    bitmap.Save(outFile, imageFormat);
                }
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }

    public class ManageResponse
    {
        public string ResultCode, ResultTxt, SigFileName;
    }

    public class ReportRequest
    {
        public int EDCType, TransType;
        public string ECRRefNum, RecordNum;
    }

    public class ReportResponse
    {
        public string ResultCode, ResultTxt, EDCType, TotalRecord, RecordNumber, PaymentType, BatchNum,
            AuthCode, HostCode, HostResponse, Message, ApprovedAmount, BogusAccountNum, CardType, RefNum,
            ECRRefNum, Timestamp, CreditCount, CreditAmount, DebitCount, DebitAmount, ExtData, TransTotal;
    }

    public class BatchRequest
    {
        public int TransType;
    }

    public class BatchResponse
    {
        public string ResultCode, ResultTxt, CreditCount, CreditAmount, DebitCount, DebitAmount, EBTCount,
            EBTAmount, GiftCount, GiftAmount, LoyaltyCount, LoyaltyAmount, CashCount, CashAmount, CHECKCount,
            CHECKAmount, Timestamp, TID, MID, HostTraceNum, BatchNum, AuthCode, HostCode, HostResponse,
            Message, ExtData;
    }

    public class PosLink
    {
        public CommSetting CommSetting;
        public PaymentRequest PaymentRequest;
        public PaymentResponse PaymentResponse;
        public ManageRequest ManageRequest;
        public ManageResponse ManageResponse;
        public ReportRequest ReportRequest;
        public ReportResponse ReportResponse;
        public BatchRequest BatchRequest;
        public BatchResponse BatchResponse;

        // Sends the request that is set to the terminal and fills the matching response.
        public ProcessTransResult ProcessTrans()
        {
            var result = new ProcessTransResult { Code = ProcessTransResultCode.ERROR };
            try
            {
                var comm = CommSetting;
                if (comm == null)
                {
                    if (!File.Exists(CommSetting.FileName))
                    {
                        result.Msg = "No communication settings: " + CommSetting.FileName + " is missing.";
                        return result;
                    }
                    comm = Fields.Fill(new CommSetting(), File.ReadAllLines(CommSetting.FileName));
                }
                if (comm.CommType != "TCP")
                {
                    result.Msg = "CommType " + comm.CommType + " is not supported.";
                    return result;
                }
                object request = (object)PaymentRequest ?? (object)ManageRequest ?? (object)ReportRequest ?? BatchRequest;
                if (request == null)
                {
                    result.Msg = "No request is set.";
                    return result;
                }
                int timeOut = int.Parse(comm.TimeOut);
                using (var client = new TcpClient())
                {
                    if (!client.ConnectAsync(comm.DestIP, int.Parse(comm.DestPort)).Wait(timeOut))
                    {
                        result.Code = ProcessTransResultCode.TimeOut;
                        return result;
                    }
                    var stream = client.GetStream();
                    var text = request.GetType().Name + "\n" + string.Join("", Fields.Lines(request).Select(l => l + "\n")) + "\n";
                    var bytes = Encoding.UTF8.GetBytes(text);
                    stream.Write(bytes, 0, bytes.Length);
                    var reply = new StreamReader(stream, Encoding.UTF8).ReadToEndAsync();
                    if (!reply.Wait(timeOut))
                    {
                        result.Code = ProcessTransResultCode.TimeOut;
                        return result;
                    }
                    var lines = reply.Result.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
                    if (request == PaymentRequest) PaymentResponse = Fields.Fill(new PaymentResponse(), lines);
                    else if (request == ReportRequest) ReportResponse = Fields.Fill(new ReportResponse(), lines);
                    else if (request == BatchRequest) BatchResponse = Fields.Fill(new BatchResponse(), lines);
                    else ManageResponse = SaveSignature(Fields.Fill(new ManageResponse(), lines), lines);
                }
                result.Code = ProcessTransResultCode.OK;
            }
            catch (Exception e)
            {
                result.Msg = e.GetBaseException().Message;
            }
            return result;
        }

        // Saves the reply's strokes as a signature file in SigSavePath (in the current folder
        // when that folder is missing) and names it in SigFileName.
        private ManageResponse SaveSignature(ManageResponse response, string[] lines)
        {
            var strokes = lines.Where(l => l.StartsWith("Stroke=")).Select(l => l.Substring("Stroke=".Length)).ToArray();
            if (strokes.Length > 0)
            {
                string folder = Directory.Exists(ManageRequest.SigSavePath) ? ManageRequest.SigSavePath : "";
                response.SigFileName = Path.GetFullPath(Path.Combine(folder, "SIG" + DateTime.Now.ToString("yyyyMMddHHmmss")));
                File.WriteAllLines(response.SigFileName, strokes);
            }
            return response;
        }
    }

    // Name=Value lines to and from the public fields of the requests, responses and settings.
    internal static class Fields
    {
        public static IEnumerable<string> Lines(object source)
        {
            return source.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Select(f => new { f.Name, Value = f.GetValue(source) })
                .Where(f => f.Value != null && f.Value.ToString() != "")
                .Select(f => f.Name + "=" + f.Value);
        }

        public static T Fill<T>(T target, IEnumerable<string> lines)
        {
            foreach (var line in lines)
            {
                int eq = line.IndexOf('=');
                var field = eq > 0 ? typeof(T).GetField(line.Substring(0, eq)) : null;
                if (field != null) field.SetValue(target, line.Substring(eq + 1));
            }
            return target;
        }
    }
}
