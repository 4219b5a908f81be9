using System.Diagnostics;
using System.Text;
using Microsoft.Data.Sqlite;
using MinoLin;
using Portal;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZensaRo.Tests;

/// <summary>The portal stand-in, in this process, on a new database made from the app's schema.</summary>
public sealed class TestPortal : IDisposable
{
    /// <summary>A customer's data: a device sold but not registered, an employee, stock and references.</summary>
    public const string Seed = """
        INSERT INTO GALTEZADevices VALUES (7, 'Dock scanner');
        INSERT INTO GALTEZADeviceProduct (ID, ProductID, DeviceID, DeviceCode) VALUES (1, 1, 7, 'DEV-001');
        INSERT INTO PrFile VALUES (12, '1001', '4321');
        INSERT INTO Inventor VALUES (1, 'BOLT', 'Bolt', 'Hex bolt 10mm', 'A', 'EA', 0, 10, 25);
        INSERT INTO Inventor VALUES (2, 'NUT', 'Nut', 'Hex nut', 'A', 'EA', 0, 4, 2);
        INSERT INTO Inventor VALUES (3, '1234', 'Washer', 'Flat washer', 'A', 'EA', 0, 0, 0);
        INSERT INTO GLAccts VALUES (3, '55', 'Shop supplies');
        INSERT INTO Equipmen VALUES (4, 'TRUCK1', 'Truck 1');
        INSERT INTO Equipmen VALUES (5, '55', 'Pump 55');
        INSERT INTO WorkOrde VALUES (55, 'Fix the pump');
        INSERT INTO WOLine VALUES (55, 1, 'Replace seal');
        INSERT INTO POHeader VALUES (9, '9001');
        INSERT INTO POLines VALUES (1, 9, 1, 12, 2.5);
        """;

    private readonly string _folder = Directory.CreateTempSubdirectory("portal").FullName;
    private PortalServer _server;

    public TestPortal(string seed = Seed)
    {
        string seedFile = Path.Combine(_folder, "seed.sql");
        File.WriteAllText(seedFile, seed);
        DbFile = Path.Combine(_folder, "portal.db");
        _server = new PortalServer(DbFile, Path.Combine(AppContext.BaseDirectory, "ZensaRo.sql"), [seedFile]);
        Port = _server.Start(0);
    }

    public string DbFile { get; }
    public int Port { get; }
    public string Address => $"127.0.0.1,{Port}";

    /// <summary>A client with an access token, as the app makes them.</summary>
    public PortalSqlCalls Client(string token = "token") => new($"127.0.0.1:{Port}") { AccessToken = token };

    /// <summary>Runs SQL on the database directly, as the vendor or the accounting system would.</summary>
    public object? Sql(string sql)
    {
        using var connection = new SqliteConnection($"Data Source={DbFile};Pooling=false");
        connection.Open();
        using var command = new SqliteCommand(sql, connection);
        return command.ExecuteScalar();
    }

    /// <summary>Stops the portal's server, closing its connections.</summary>
    public void Stop() => _server.Dispose();

    /// <summary>Starts the stopped portal's server again on the same database and port.</summary>
    public void Restart()
    {
        _server = new PortalServer(DbFile, null, []);
        _server.Start(Port);
    }

    public void Dispose()
    {
        _server.Dispose();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}

/// <summary>The handheld stand-in running the app in its own process, driven line by line.</summary>
public sealed class Handheld : IDisposable
{
    private const string Prompt = "zensaro> ";
    private readonly Process _process;
    private readonly StringBuilder _output = new();
    private int _read;

    /// <summary>Starts the app; with <paramref name="registeredAt"/> the device is already registered there and active.</summary>
    public Handheld(TestPortal? registeredAt = null)
    {
        if (registeredAt != null)
        {
            Guid guid = Guid.NewGuid();
            registeredAt.Sql($"UPDATE GALTEZADeviceProduct SET DeviceGuid = '{guid}', ProductActive = 1 WHERE ID = 1");
            File.WriteAllLines(Path.Combine(DataFolder, "preferences.txt"),
                [$"IpandPort={registeredAt.Address}", "DeviceId=7", "DeviceName=Dock scanner", $"DeviceGuid={guid}"]);
        }
        _process = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Handheld.dll"), "--data", DataFolder])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        })!;
        _ = Task.Run(async () =>
        {
            char[] buffer = new char[4096];
            int n;
            while ((n = await _process.StandardOutput.ReadAsync(buffer)) > 0)
                lock (_output) _output.Append(buffer, 0, n);
        });
        WaitForPrompt();
    }

    /// <summary>The device's storage, where Preferences are kept.</summary>
    public string DataFolder { get; } = Directory.CreateTempSubdirectory("handheld").FullName;

    /// <summary>Sends one command line and returns what the app printed until it was idle again.</summary>
    public string Do(string line)
    {
        _process.StandardInput.WriteLine(line);
        return WaitForPrompt();
    }

    /// <summary>Logs in as employee 1001 and returns what the login printed.</summary>
    public string LogIn(string pin = "4321")
    {
        Do("type EmpNbr 1001");
        Do($"type Password {pin}");
        return Do("tap LoginBtn");
    }

    private string WaitForPrompt()
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(90))
        {
            lock (_output)
            {
                string text = _output.ToString();
                int end = text.IndexOf(Prompt, _read, StringComparison.Ordinal);
                if (end >= 0)
                {
                    string said = text[_read..end];
                    _read = end + Prompt.Length;
                    return said;
                }
            }
            Thread.Sleep(20);
        }
        throw new TimeoutException("The handheld did not become idle: " + _output);
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            _process.StandardInput.WriteLine("quit");
            if (!_process.WaitForExit(5000)) _process.Kill();
        }
        try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }
}
