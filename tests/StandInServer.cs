using System.Diagnostics;

namespace Fiskalizuj.Tests;

/// <summary>
/// Starts the fiscal-server stand-in on the port that App.config names, runs the built
/// Fiskalizuj.exe under Mono as the point-of-sale system does, and keeps one folder whose device
/// is logged in (register) for the invoice tests.
/// </summary>
public sealed class StandInServer : IDisposable
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    private static readonly string Configuration =
        Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')))!;
    public static readonly string Exe = Path.Combine(Root, "src", "bin", Configuration, "net48", "Fiskalizuj.exe");
    public static readonly string ServerFolder = Path.Combine(Root, "stubs", "FiscalServer");

    public const string DepositTxt =
        "Mode;TEST;\nDepoTipNakDostave;GOT;\nDepoDatVrijProm;2026-12-13T10:00:00;\nDepoOperacija;INITIAL;\nDepoIznosGot;100.50;\n";

    private readonly Process _server;
    public readonly string LoggedIn = NewFolder();

    public StandInServer()
    {
        _server = Process.Start(new ProcessStartInfo("dotnet",
            Path.Combine(ServerFolder, "bin", Configuration, "net10.0", "FiscalServer.dll"))
        {
            RedirectStandardOutput = true
        })!;
        // It prints its URL once it listens.
        if (_server.StandardOutput.ReadLine() == null)
            throw new InvalidOperationException("The fiscal-server stand-in did not start.");
        File.WriteAllText(Path.Combine(LoggedIn, "deposit.txt"), DepositTxt);
        Run(LoggedIn, "register", "TEST", "F#deposit.txt");
    }

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("fiskalizuj").FullName;

    /// <summary>
    /// Runs the exe in the folder, which also holds its cookie folder, and returns its exit code
    /// and console output.
    /// </summary>
    public static (int Code, string Output) Run(string folder, params string[] args)
    {
        var start = new ProcessStartInfo("mono") { WorkingDirectory = folder, RedirectStandardOutput = true };
        start.ArgumentList.Add(Exe);
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        start.Environment["MONO_IOMAP"] = "all";
        start.Environment["XDG_CONFIG_HOME"] = folder;
        using var process = Process.Start(start)!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    public static string Response(string folder, string file = "STResponse.txt") =>
        File.ReadAllText(Path.Combine(folder, file));

    private static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "src", "Fiskalizuj.csproj"))
            ? folder
            : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/'))!);
}
