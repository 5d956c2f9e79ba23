// Feed server stand-in. The realtime feed server that the native client library talks to cannot be
// had here; this small program takes its place for the native stand-in (stubs/fdsrtc), on
// 127.0.0.1 only. It is not the vendor's server.
//
//   dotnet FeedServer.dll <port> <data file>        (port 0: any free port; the port is printed)
//
// The data file and standard input use one line a record: service symbol fid=value ...
// Lines read from standard input are updates: they change the record and go to its watchers.
// The protocol with the native stand-in is tab-separated text lines, described in
// stubs/fdsrtc/consumer.c. The server also plays the sign-in service: a passcode request prints
// the passcode here (as if sent to the user's device), and the right passcode gets a key and
// counter that a later login may use.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

const int NoServ = -52, NotFound = -53, Protocol = -58, Access = -64;

if (args.Length < 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: FeedServer <port> <data file>");
    return 2;
}

var records = new ConcurrentDictionary<(string, string), Dictionary<string, string>>();
foreach (var line in File.ReadLines(args[1])) ParseRecord(line, out _);
var services = File.ReadLines(args[1]).Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
    .Where(p => p.Length >= 2 && !p[0].StartsWith('#')).Select(p => p[0]).Distinct().ToList();
var watchers = new ConcurrentDictionary<Client, ConcurrentDictionary<int, (string, string)>>();
var passcodes = new ConcurrentDictionary<(string, string), string>();
var keys = new ConcurrentDictionary<string, (string Key, string Counter)>();
var random = new Random();

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}, services: {string.Join(" ", services)}");
_ = Task.Run(ReadUpdates);
while (true)
{
    var tcp = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(new Client(tcp)));
}

// Parses "service symbol fid=value ..." into the record, and returns its fields as given.
bool ParseRecord(string line, out List<string> fields)
{
    fields = null;
    var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length < 2 || parts[0].StartsWith('#')) return false;
    fields = parts.Skip(2).Where(p => p.IndexOf('=') > 0).ToList();
    var rec = records.GetOrAdd((parts[0], parts[1]), _ => new Dictionary<string, string>());
    lock (rec)
        foreach (var f in fields) rec[f[..f.IndexOf('=')]] = f[(f.IndexOf('=') + 1)..];
    return true;
}

void ReadUpdates()
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) continue;
        if (!records.ContainsKey((parts[0], parts[1])))
        {
            Console.WriteLine($"unknown record {parts[0]} {parts[1]}");
            continue;
        }
        ParseRecord(line, out var fields);
        int sent = 0;
        foreach (var (client, tags) in watchers)
            foreach (var (tag, key) in tags)
                if (key == (parts[0], parts[1]))
                {
                    client.Send("UPDATE", tag.ToString(), parts[0], parts[1], string.Join('\t', fields));
                    sent++;
                }
        Console.WriteLine($"update {parts[0]} {parts[1]} sent to {sent} watcher(s)");
    }
}

void Serve(Client client)
{
    var tags = new ConcurrentDictionary<int, (string, string)>();
    bool loggedIn = false;
    try
    {
        string line;
        while ((line = client.Reader.ReadLine()) != null)
        {
            var p = line.Split('\t');
            switch (p[0])
            {
                case "LOGIN" when p.Length >= 6:
                    var refusal = Login(p[1], p[3], p[4], p[5]);
                    if (refusal != null)
                    {
                        Console.WriteLine($"login refused: {refusal}");
                        client.Send("ERROR", Access.ToString(), refusal);
                        return;
                    }
                    Console.WriteLine($"login: {(p[1] == "" ? "(token)" : p[1])}");
                    loggedIn = true;
                    watchers[client] = tags;
                    client.Send("OK", string.Join('\t', services));
                    break;
                case "WATCH" or "SNAP" when loggedIn && p.Length >= 4:
                    int tag = int.Parse(p[1]);
                    if (!services.Contains(p[2]))
                        client.Send("ERROR", p[1], NoServ.ToString(), $"unknown service {p[2]}");
                    else if (!records.TryGetValue((p[2], p[3]), out var rec))
                        client.Send("ERROR", p[1], NotFound.ToString(), $"unknown symbol {p[3]} in {p[2]}");
                    else
                    {
                        lock (rec)
                        {
                            // Registered under the record's lock, so no update falls between image and watch.
                            if (p[0] == "WATCH") tags[tag] = (p[2], p[3]);
                            client.Send("IMAGE", p[1], p[2], p[3], string.Join('\t', rec.Select(f => f.Key + "=" + f.Value)));
                        }
                    }
                    break;
                case "CANCEL" when p.Length >= 2:
                    tags.TryRemove(int.Parse(p[1]), out _);
                    break;
                case "PASSCODE" when p.Length >= 3:
                    var code = random.Next(100000, 1000000).ToString();
                    passcodes[(p[1], p[2])] = code;
                    Console.WriteLine($"passcode for {p[1]} ({p[2]}): {code}");
                    client.Send("OK");
                    return;
                case "KEYCOUNTER" when p.Length >= 4:
                    if (!passcodes.TryRemove((p[1], p[2]), out var expected) || expected != p[3])
                        client.Send("ERROR", Access.ToString(), "wrong passcode");
                    else
                    {
                        var issued = (Convert.ToHexString(Guid.NewGuid().ToByteArray()), random.Next(1, 1000).ToString());
                        keys[p[1]] = issued;
                        client.Send("KEYCOUNTER", issued.Item1, issued.Item2);
                    }
                    return;
                default:
                    client.Send("ERROR", Protocol.ToString(), "unexpected line");
                    break;
            }
        }
    }
    catch (IOException) { }
    finally
    {
        watchers.TryRemove(client, out _);
        client.Tcp.Dispose();
    }
}

// Returns why a login is refused, or null.
string Login(string user, string token, string key, string counter)
{
    if (token != "") return null;
    if (user == "") return "login refused: empty user";
    if (key != "" && (!keys.TryGetValue(user, out var issued) || issued != (key, counter)))
        return "login refused: key and counter were not issued to " + user;
    return null;
}

class Client
{
    public TcpClient Tcp { get; }
    public StreamReader Reader { get; }
    private readonly NetworkStream stream;

    public Client(TcpClient tcp)
    {
        Tcp = tcp;
        stream = tcp.GetStream();
        Reader = new StreamReader(stream, Encoding.Latin1);
    }

    public void Send(params string[] parts)
    {
        var bytes = Encoding.Latin1.GetBytes(string.Join('\t', parts.Where(p => p != "")) + "\n");
        lock (this)
            try { stream.Write(bytes); } catch (IOException) { } catch (ObjectDisposedException) { }
    }
}
