// Starts the stand-in terminal server: <url> <component key> <component token> [rabbitmq host port user password vhost]
using Newtonsoft.Json.Linq;

namespace TerminalServer;

public static class Program
{
    public static void Main(string[] args)
    {
        var rabbitMq = args.Length < 8 ? null : new JObject
        {
            ["host"] = args[3], ["port"] = int.Parse(args[4]), ["user"] = args[5], ["password"] = args[6], ["vhost"] = args[7],
        };
        using var server = new StubServer(args[0], args[1], args[2], rabbitMq);
        Console.WriteLine($"Terminal server stand-in listening on {args[0]}; Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }
}
