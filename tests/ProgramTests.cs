/*
 * Each test runs the built programs and reads the result file each one writes. Run fails the test
 * on a nonzero exit code. xUnit builds a new ProgramTests for every test, so the temp folder, the
 * terminal process and the locale belong to one test, and Dispose kills the terminal and deletes
 * the folder. Tests that talk to the terminal first call SaveSettings with the terminal's port,
 * before running the program under test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PLtools.Tests;

// Each test runs the built programs under Mono as separate processes in its own temporary
// folder, as the business application does, with the terminal stand-in on a free loopback port.
public sealed class ProgramTests : IDisposable
{
    static readonly string Bin = FindBin();
    readonly string dir = Directory.CreateTempSubdirectory("pltools").FullName;
    Process? terminal;
    string? locale;

    /// <summary>
    /// Walks up from the test assembly's folder to the one holding PLtools.slnx. If no ancestor
    /// holds it, the loop steps past the root to a null parent and throws.
    /// </summary>
    static string FindBin()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "PLtools.slnx"))) d = d.Parent!;
        return Path.Combine(d.FullName, "bin");
    }

    static TcpListener Listen()
    {
        // Port 0 lets the system choose a free port, which PortOf then reads back.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    static int PortOf(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>
    /// Binds a port and releases it at once. Nothing then listens there, so the port serves both as
    /// a start port for the terminal and as a closed port.
    /// </summary>
    static int FreePort()
    {
        var listener = Listen();
        int port = PortOf(listener);
        listener.Stop();
        return port;
    }

    int StartTerminal(string? signatureFile = null)
    {
        int port = FreePort();
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, WorkingDirectory = dir };
        start.ArgumentList.Add(Path.Combine(Bin, "Terminal.exe"));
        start.ArgumentList.Add(port.ToString());
        if (signatureFile != null) start.ArgumentList.Add(signatureFile);
        terminal = Process.Start(start)!;
        // Waiting for the "Listening" line means the terminal accepts connections before any
        // program tries to reach it.
        Assert.StartsWith("Listening", terminal.StandardOutput.ReadLine());
        return port;
    }

    // The requests the terminal printed, once it is stopped.
    string TerminalLog()
    {
        // The terminal never exits on its own, so it is killed first; ReadToEnd then returns
        // everything it printed once its output closes.
        terminal!.Kill();
        return terminal.StandardOutput.ReadToEnd();
    }

    // Runs a program in the folder and returns the file it wrote, its last argument.
    string Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
        start.ArgumentList.Add(Path.Combine(Bin, program + ".exe"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        if (locale != null) start.Environment["LC_ALL"] = locale;
        using var process = Process.Start(start)!;
        // Stderr is read in the background while stdout is drained, so neither pipe can fill up
        // and block the child before WaitForExit.
        var stderr = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, program + " failed: " + stderr.Result);
        // The result file name is relative to the test folder.
        return File.ReadAllText(Path.Combine(dir, args[^1]));
    }

    /// <summary>
    /// The arguments go in the order comm type, timeout in milliseconds, IP, port, result file.
    /// </summary>
    string SaveSettings(int port, int timeOut = 5000) =>
        Run("PLComSet", "TCP", timeOut.ToString(), "127.0.0.1", port.ToString(), "res.txt");

    public void Dispose()
    {
        // TerminalLog may already have killed the terminal, hence the HasExited check.
        if (terminal != null && !terminal.HasExited) terminal.Kill();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void PLComSet_SavesTheSettingsTheNextProgramUses()
    {
        int port = StartTerminal();
        Assert.Equal("Success!", SaveSettings(port));
        Assert.StartsWith("ResultCode: 000000,", Run("PLbatch", "1", "bat.txt"));
        Assert.Contains("BatchRequest TransType=1", TerminalLog());
    }

    [Fact]
    public void PLcharge_SendsThePaymentInCents_AndAsksForASignatureFromTender11()
    {
        SaveSettings(StartTerminal());
        var result = Run("PLcharge", "1", "1", "12.34", "ECR1", "out.txt");
        // RefNum is 1 because every test starts a fresh terminal, which numbers payments from 1.
        Assert.StartsWith("ResultCode: 000000,ResultTxt: OK,RefNum: 1,", result);
        Assert.Contains(",RequestedAmount: 1234,ApprovedAmount: 1234,", result);
        // This run's tender 12 must show up in the terminal log as TenderType=2 with signature
        // capture in ExtData, checked at the end.
        Assert.StartsWith("ResultCode: 000000,", Run("PLcharge", "12", "1", "3.00", "ECR2", "out2.txt"));
        // Under a German locale the comma is the decimal separator; the run below checks that
        // "12.34" still becomes 1234 cents.
        locale = "de_DE.UTF-8";
        Assert.Contains(",RequestedAmount: 1234,", Run("PLcharge", "1", "1", "12.34", "ECR3", "out3.txt"));
        Assert.Contains("PaymentRequest TenderType=2 TransType=1 Amount=300 ECRRefNum=ECR2 ExtData=<SignatureCapture>1</SignatureCapture>", TerminalLog());
    }

    [Fact]
    public void PLadjchg_SendsThePaymentWithItsOrigRefNum()
    {
        SaveSettings(StartTerminal());
        // The arguments are tender 1, trans type 2, 5.00, ECR2 and original RefNum 1, as the
        // logged request at the end shows.
        var result = Run("PLadjchg", "1", "2", "5.00", "ECR2", "1", "adj.txt");
        Assert.StartsWith("ResultCode: 000000,", result);
        Assert.Contains("ApprovedAmount: 500,", result);
        locale = "de_DE.UTF-8";
        Assert.Contains("ApprovedAmount: 1234,", Run("PLadjchg", "1", "2", "12.34", "ECR3", "1", "adj.txt"));
        Assert.Contains("PaymentRequest TenderType=1 TransType=2 Amount=500 OrigRefNum=1 ECRRefNum=ECR2", TerminalLog());
    }

    [Fact]
    public void PLreport_FindsAPaymentByItsECRRefNum_AndGivesTotals()
    {
        SaveSettings(StartTerminal());
        Run("PLcharge", "1", "1", "12.34", "ECR1", "out.txt");
        Run("PLcharge", "2", "1", "3.00", "ECR2", "out.txt");
        // ECR2 is the second payment, so the terminal gave it RefNum 2. PaymentType echoes its
        // TransType 1, and 3.00 gives 300.
        var record = Run("PLreport", "2", "0", "2", "ECR2", "rep.txt");
        Assert.StartsWith("ResultCode: 000000,", record);
        Assert.Contains("RecordNumber: 2,PaymentType: 1,", record);
        Assert.Contains("ApprovedAmount: 300,", record);
        Assert.Contains("ECRRefNum: ECR2,", record);
        var totals = Run("PLreport", "1", "0", "0", "", "tot.txt");
        Assert.Contains("TotalRecord: 2,", totals);
        // TransTotal is 1234 + 300 = 1534, the sum of the credit and debit payments.
        Assert.Contains("CreditCount: 1,CreditAmount: 1234,DebitCount: 1,DebitAmount: 300,,TransTotal: 1534", totals);
    }

    [Fact]
    public void PLbatch_GivesTheTotalsOfThePaymentsSentBefore()
    {
        SaveSettings(StartTerminal());
        Run("PLcharge", "1", "1", "12.34", "ECR1", "out.txt");
        Run("PLcharge", "1", "1", "1.00", "ECR2", "out.txt");
        Run("PLcharge", "2", "1", "3.00", "ECR3", "out.txt");
        var result = Run("PLbatch", "1", "bat.txt");
        // Two credit payments give 1234 + 100 = 1334 cents.
        Assert.StartsWith("ResultCode: 000000,ResultTxt: OK,CreditCount: 2,CreditAmount: 1334,DebitCount: 1,DebitAmount: 300,EBTCount: 0,", result);
        // BatchNum is 1 because this is the first batch of a fresh terminal.
        Assert.Contains("BatchNum: 1,", result);
    }

    [Theory]
    [InlineData("PLcharge", "0,1,12.34,ECR1,out.txt", "ERROR: Invalid tender type.")]
    [InlineData("PLadjchg", "0,2,5.00,ECR2,1,adj.txt", "ERROR: Invalid tender type.")]
    [InlineData("PLadjchg", "1,0,5.00,ECR2,1,adj.txt", "ERROR: Invalid trans type.")]
    public void AnInvalidTypeIsWrittenToTheResultFile(string program, string args, string expected)
    {
        Assert.Equal(expected, Run(program, args.Split(',')));
    }

    [Fact]
    public void ATerminalThatNeverAnswers_GivesActionTimeout()
    {
        // The listener accepts connections but never answers, so the program gets no reply within
        // the 1000 ms timeout.
        var listener = Listen();
        SaveSettings(PortOf(listener), 1000);
        Assert.Equal("ERROR: Action Timeout.", Run("PLbatch", "1", "bat.txt"));
        listener.Stop();
    }

    [Fact]
    public void NoTerminalListening_GivesPOSLinksErrorMessage()
    {
        // The port was released, so the connect is refused; the text after the prefix is the
        // message POSLink takes from the base exception.
        SaveSettings(FreePort());
        Assert.Equal("ERROR: Error Processing Payment. Connection refused", Run("PLcharge", "1", "1", "12.34", "ECR1", "out.txt"));
    }

    [Fact]
    public void PLgetsig_SavesTheSignatureAndItsJpg()
    {
        var signature = Path.Combine(dir, "signature.txt");
        // Two strokes. The terminal sends each line as a Stroke value and POSLink writes them back
        // one per line, so the saved file should match this one exactly.
        File.WriteAllText(signature, "10,10 50,40 90,20\n20,60 80,70\n");
        SaveSettings(StartTerminal(signature));
        var result = Run("PLgetsig", dir, "res.txt");
        Assert.StartsWith("ResultCode: 000000,ResultTxt: OK,SigFileName: " + dir, result);
        var sigFile = result.Split("SigFileName: ")[1];
        Assert.Equal(File.ReadAllText(signature), File.ReadAllText(sigFile));
        // FF D8 FF is the start of a JPEG file, as produced by the "JPG" format.
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, File.ReadAllBytes(sigFile + ".jpg")[..3]);
    }

    [Fact]
    public void PLgetsig_WithoutASignature_WritesTheTerminalsResultCode()
    {
        SaveSettings(StartTerminal());
        // With no signature file the terminal answers 100001, and since no Stroke lines come back,
        // SigFileName stays empty.
        Assert.Equal("ResultCode: 100001,ResultTxt: NO SIGNATURE,SigFileName: ", Run("PLgetsig", dir, "res.txt"));
    }

    [Fact]
    public void PLdiag_LogsWhetherThePortAnswers()
    {
        var listener = Listen();
        int open = PortOf(listener), closed = FreePort();
        // Programs started afterward inherit this variable, because each start copies the test
        // process's environment.
        Environment.SetEnvironmentVariable("PLDIAG_HOST", "127.0.0.1");
        Run("PLdiag", open.ToString(), "diag.log");
        Run("PLdiag", closed.ToString(), "diag.log");
        // The .invalid domain is reserved and never resolves, which gives the resolve failure
        // below.
        Environment.SetEnvironmentVariable("PLDIAG_HOST", "no-such-host.invalid");
        var log = Run("PLdiag", open.ToString(), "diag.log");
        // All three runs write to the same log, and the expected text shows each run appending its
        // lines.
        Assert.Equal($"Trying port {open}\nConnection successful\nTrying port {closed}\nConnection refused\n" +
            $"Trying port {open}\nCould not resolve host 'no-such-host.invalid'\n", log);
        listener.Stop();
    }
}
