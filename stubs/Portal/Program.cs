// The portal stand-in: listens on 127.0.0.1 and runs each CogPortalCall on a SQLite database.
// Usage: Portal [--port 45000] --db FILE [--schema FILE] [--sql FILE ...]
using Portal;

int port = 45000;
string db = "portal.db";
string? schema = null;
List<string> sqlFiles = [];
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--db": db = args[i + 1]; break;
        case "--schema": schema = args[i + 1]; break;
        case "--sql": sqlFiles.Add(args[i + 1]); break;
        default: Console.Error.WriteLine($"Unknown option {args[i]}"); return 2;
    }
}

using var server = new PortalServer(db, schema, sqlFiles);
int listening = server.Start(port);
Console.WriteLine($"Portal stand-in listening on 127.0.0.1:{listening}, database {db}");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
return 0;
