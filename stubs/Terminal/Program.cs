// Plain stand-in for the PAX payment terminal (a device), for trying the PL programs
// through stubs/POSLink: `Terminal.exe PORT [SIGNATURE_FILE]` listens on 127.0.0.1:PORT
// until stopped, prints each request it gets on one line and answers it from the payments
// it approved, which it keeps in memory, numbered from 1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Terminal
{
    /// <summary>
    /// The loop in Main serves one connection at a time. It reads the request's class name and then
    /// Name=Value lines up to an empty line, and Answer builds the reply. Approved payments stay in
    /// a shared list across connections; each one gets the next RefNum and, without an AuthCode,
    /// "A" plus that number in five digits, so the first is A00001. Reports filter that list by
    /// TenderType, where an EDCType of 0 or empty takes all of them. A batch totals the list,
    /// numbers the batch and then empties the list. Amounts are summed as decimals.
    /// </summary>
    class Program
    {
        static readonly List<Dictionary<string, string>> payments = new List<Dictionary<string, string>>();
        static int lastRefNum = 0, batchNum = 0;
        static string signatureFile;

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: Terminal.exe PORT [SIGNATURE_FILE]");
                Environment.Exit(1);
            }
            signatureFile = args.Length > 1 ? args[1] : null;
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.UTF8);
                    string name = reader.ReadLine();
                    var request = new Dictionary<string, string>();
                    for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0) request[line.Substring(0, eq)] = line.Substring(eq + 1);
                    }
                    Console.WriteLine(name + " " + string.Join(" ", request.Select(p => p.Key + "=" + p.Value)));
                    var reply = Answer(name, request);
                    var bytes = Encoding.UTF8.GetBytes(string.Join("", reply.Select(p => p.Key + "=" + p.Value + "\n")));
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        static List<KeyValuePair<string, string>> Answer(string name, Dictionary<string, string> request)
        {
            var reply = new List<KeyValuePair<string, string>>();
            Action<string, object> add = (key, value) => reply.Add(new KeyValuePair<string, string>(key, Convert.ToString(value, CultureInfo.InvariantCulture)));
            string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            if (name == "PaymentRequest")
            {
                var payment = new Dictionary<string, string>(request);
                payment["RefNum"] = (++lastRefNum).ToString();
                if (!payment.ContainsKey("AuthCode")) payment["AuthCode"] = "A" + lastRefNum.ToString("D5");
                payment["Timestamp"] = timestamp;
                payments.Add(payment);
                add("ResultCode", "000000");
                add("ResultTxt", "OK");
                add("RefNum", payment["RefNum"]);
                add("RequestedAmount", Get(payment, "Amount"));
                add("ApprovedAmount", Get(payment, "Amount"));
                add("AuthCode", payment["AuthCode"]);
                add("Timestamp", timestamp);
            }
            else if (name == "ReportRequest")
            {
                string edcType = Get(request, "EDCType");
                var found = payments.Where(p => edcType == "0" || edcType == "" || Get(p, "TenderType") == edcType).ToList();
                add("EDCType", edcType);
                add("TotalRecord", found.Count);
                if (request.ContainsKey("ECRRefNum") || request.ContainsKey("RecordNum"))
                {
                    var payment = found.FirstOrDefault(p => request.ContainsKey("ECRRefNum")
                        ? Get(p, "ECRRefNum") == request["ECRRefNum"] : p["RefNum"] == request["RecordNum"]);
                    if (payment == null)
                    {
                        add("ResultCode", "100023");
                        add("ResultTxt", "NOT FOUND");
                        return reply;
                    }
                    add("ResultCode", "000000");
                    add("ResultTxt", "OK");
                    add("RecordNumber", payment["RefNum"]);
                    add("PaymentType", Get(payment, "TransType"));
                    add("ApprovedAmount", Get(payment, "Amount"));
                    add("AuthCode", payment["AuthCode"]);
                    add("RefNum", payment["RefNum"]);
                    add("ECRRefNum", Get(payment, "ECRRefNum"));
                    add("Timestamp", payment["Timestamp"]);
                }
                else
                {
                    add("ResultCode", "000000");
                    add("ResultTxt", "OK");
                    AddTenderTotals(add, found, 2);
                    add("TransTotal", Sum(found, null));
                }
            }
            else if (name == "BatchRequest")
            {
                add("ResultCode", "000000");
                add("ResultTxt", "OK");
                AddTenderTotals(add, payments, Tenders.Length);
                add("BatchNum", ++batchNum);
                add("Timestamp", timestamp);
                payments.Clear();
            }
            else if (name == "ManageRequest" && signatureFile != null)
            {
                add("ResultCode", "000000");
                add("ResultTxt", "OK");
                foreach (var stroke in File.ReadAllLines(signatureFile).Where(l => l.Trim() != ""))
                {
                    add("Stroke", stroke.Trim());
                }
            }
            else
            {
                add("ResultCode", "100001");
                add("ResultTxt", name == "ManageRequest" ? "NO SIGNATURE" : "UNKNOWN REQUEST");
            }
            return reply;
        }

        static readonly string[] Tenders = { "Credit", "Debit", "EBT", "Gift", "Loyalty", "Cash", "CHECK" };

        // Count and amount of the payments of each of the first tenders (tender i + 1 is Tenders[i]).
        static void AddTenderTotals(Action<string, object> add, List<Dictionary<string, string>> list, int tenderCount)
        {
            for (int i = 0; i < tenderCount; i++)
            {
                string tender = (i + 1).ToString();
                add(Tenders[i] + "Count", list.Count(p => Get(p, "TenderType") == tender));
                add(Tenders[i] + "Amount", Sum(list, tender));
            }
        }

        static string Get(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : "";
        }

        // Sum of the amounts (cents) of the payments of one tender, or of all when tender is null.
        static decimal Sum(IEnumerable<Dictionary<string, string>> list, string tender)
        {
            return list.Where(p => tender == null || Get(p, "TenderType") == tender)
                .Sum(p => { decimal amount; decimal.TryParse(Get(p, "Amount"), NumberStyles.Float, CultureInfo.InvariantCulture, out amount); return amount; });
        }
    }
}
