// Stand-in for BeldaDor's server (which cannot be had here), written from what src/Data.cs sends and reads:
// the text-line protocol on TCP 127.0.0.1:1510 (one message a line, many clients), and the calibration files
// over HTTP at http://127.0.0.1:8080/files/NAME. Accounts, tokens and tunes come from the text files in data/;
// calibration files are served from data/files/.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

const string ServedVersion = "1.3.2";
string dataFolder = Path.Combine(AppContext.BaseDirectory, "data");
int lastSession = 0;
ConcurrentDictionary<int, string> flashSessions = new ConcurrentDictionary<int, string>();
ConcurrentQueue<string> records = new ConcurrentQueue<string>();

HttpListener files = new HttpListener();
files.Prefixes.Add("http://127.0.0.1:8080/files/");
files.Prefixes.Add("http://localhost:8080/files/");
files.Start();
_ = Task.Run(ServeFiles);

TcpListener listener = new TcpListener(IPAddress.Loopback, 1510);
listener.Start();
Console.WriteLine("BeldaDor server stand-in: 127.0.0.1:1510, files at http://127.0.0.1:8080/files/");
while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

async Task Serve(TcpClient client)
{
    using (client)
    using (StreamReader reader = new StreamReader(client.GetStream()))
    using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" })
    {
        try
        {
            string line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                Console.WriteLine("<- " + line);
                string answer = Answer(line.Split('|'));
                if (answer != null)
                {
                    Console.WriteLine("-> " + answer);
                    await writer.WriteLineAsync(answer);
                }
            }
        }
        catch (IOException)
        {
        }
    }
}

// The lines of a data file, each split at its first '|': the key, then the rest.
IEnumerable<string[]> Records(string file) =>
    File.ReadAllLines(Path.Combine(dataFolder, file)).Where(line => line.Trim() != "" && !line.StartsWith('#')).Select(line => line.Split('|', 2));

void Keep(string what)
{
    records.Enqueue(what);
    Console.WriteLine("kept: " + what);
}

string Answer(string[] args)
{
    switch (args[0])
    {
        case "VERSION":
            return args[1] == ServedVersion ? "GOOD_VERSION|1" : "BAD_VERSION";
        case "LOGIN":
        case "DLOGIN":
            // accounts.txt: kind|email|password|name|options (options for users only)
            string kind = args[0] == "LOGIN" ? "user" : "dealer";
            string[] account = Records("accounts.txt").Where(record => record[0] == kind).Select(record => record[1].Split('|'))
                .FirstOrDefault(fields => args.Length > 2 && fields[0] == args[1] && fields[1] == args[2]);
            if (account == null)
            {
                return "LOGIN_ERROR";
            }
            return kind == "user" ? $"LOGIN_GOOD|{account[2]}|{account[3]}" : $"LOGIN_GOOD|{account[2]}";
        case "TOKEN":
            // tokens.txt: token|id;name;description;partNumber;blocks;sa2;url;crc32
            string calibration = Records("tokens.txt").Where(record => record[0] == args[1]).Select(record => record[1]).FirstOrDefault();
            return calibration == null ? "TOKEN_ERROR|1" : "TINF|" + calibration;
        case "FETCH":
            // tunes.txt: partNumber|id;name;description;version;blocks;sa2;url;crc32
            string[] tunes = Records("tunes.txt").Where(record => args[2].Contains(record[0])).Select(record => record[1]).ToArray();
            return tunes.Length == 0 ? "FULL_ID" : "LIST|" + string.Join("|", tunes);
        case "FULL_ID":
            Keep($"identification of VIN {args[2]}: {args[1]}");
            return "IDS|2";
        case "LOCK":
            Keep($"tune {args[1]} locked to VIN {args[2]}");
            return null;
        case "FLASH":
            int session = Interlocked.Increment(ref lastSession);
            Keep(flashSessions[session] = $"flash session {session}: tune {args[1]} for {args[2]} from {args[3]}");
            return "FLASH|" + session;
        case "FLASHC":
            if (flashSessions.TryGetValue(int.Parse(args[1]), out string flash))
            {
                Keep(flashSessions[int.Parse(args[1])] = flash + ", complete");
            }
            return null;
    }
    return null;
}

async Task ServeFiles()
{
    while (true)
    {
        HttpListenerContext context = await files.GetContextAsync();
        string path = Path.Combine(dataFolder, "files", Path.GetFileName(context.Request.Url.AbsolutePath));
        if (File.Exists(path))
        {
            context.Response.ContentLength64 = new FileInfo(path).Length;
            using (FileStream file = File.OpenRead(path))
            {
                await file.CopyToAsync(context.Response.OutputStream);
            }
        }
        else
        {
            context.Response.StatusCode = 404;
        }
        context.Response.Close();
    }
}
