// Runs the bot web service stand-in: dotnet run --project stubs/server -- PORT
using System;

public static class Program
{
  public static void Main(string[] args)
  {
    BotServer server = BotServer.Start(args.Length > 0 ? int.Parse(args[0]) : 5080);
    Console.WriteLine("bot service stand-in at " + server.Url);
    server.WaitForShutdown();
  }
}
