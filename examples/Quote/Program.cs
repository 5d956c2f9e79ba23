// The library's example: watches symbols on a feed server, prints images and updates, snaps one.
//   dotnet run --project examples/Quote -- <host:port> <seconds> <service> <symbol> [symbol...]
using System;
using System.IO;
using System.Linq;
using CyveLia.Datafeed;

// Needs host:port, seconds, service and at least one symbol; otherwise it exits with 2.
if (args.Length < 4)
{
    Console.Error.WriteLine("usage: Quote <host:port> <seconds> <service> <symbol> [symbol...]");
    return 2;
}
// Loads fields.txt from the output directory; Show uses this map to print field names.
RTFieldMap.Create(Path.Combine(AppContext.BaseDirectory, "fields.txt"));

string Show(RTMessage msg) => msg.IsError
    ? $"error {msg.Error}: {msg.ErrorDescription}"
    : string.Join(" ", msg.Select(f => RTFieldMap.GetFieldName(f.Id, f.Id.ToString()) + "=" + f.Value));

using var consumer = new RTConsumer();
consumer.SetConnectionCtrlCb((up, msg) => Console.WriteLine(up ? $"connected to {msg.Key}" : "disconnected"));
consumer.ConnInfo = RTConsumer.MakeConnInfo(Environment.UserName, null, args[0]);
consumer.Connect();

OnMessageDelegate print = (sub, msg, rec) =>
    Console.WriteLine($"{(msg.IsUpdate ? "update" : msg.IsClosed ? "snap" : "image")} {sub.Key}: {Show(msg)}  (last {rec.Get(RTFieldId.LAST_1)})");
// Each argument after the service becomes its own subscription with the same print handler; the
// list is kept for the cancels at the end.
var subs = args.Skip(3).Select(symbol => consumer.Request(new RTRequest(args[2], symbol), print)).ToList();
// int.Parse throws if the seconds argument is not a number.
var end = DateTime.Now.AddSeconds(int.Parse(args[1]));
while (DateTime.Now < end) consumer.Dispatch(100);

// Snaps only the first symbol. The loop stops once something arrives or the connection drops, so a
// lost connection does not hang it.
var snap = consumer.Request(new RTRequest(args[2], args[3], true), print);
while (snap.Count == 0 && consumer.IsConnected) consumer.Dispatch(100);
if (snap.Count > 0) Console.WriteLine(consumer.GetRecord(snap));

subs.ForEach(consumer.Cancel);
consumer.Disconnect();
consumer.Dispatch();
return 0;
