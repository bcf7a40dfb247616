// Stand-in of the bot web service (Chat.aspx with user ids and a small AIML-like rules file, img/NAME,
// emos/files.txt, emos/NAME.csv) and of the online TTS translate_tts, reached through the proxy setting.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

public class BotServer
{
  readonly XmlElement[] rules;
  readonly byte[] blankJpeg;
  WebApplication app;

  // the Chat.aspx query strings received, in order
  public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
  public string Url { get; private set; }

  public BotServer()
  {
    string folder = AppContext.BaseDirectory;
    XmlDocument doc = new XmlDocument();
    doc.Load(Path.Combine(folder, "rules.xml"));
    rules = doc.SelectNodes("//rule").Cast<XmlElement>().ToArray();
    blankJpeg = File.ReadAllBytes(Path.Combine(folder, "blank.jpg"));
  }

  public static BotServer Start(int port)
  {
    BotServer server = new BotServer();
    WebApplicationBuilder builder = WebApplication.CreateBuilder();
    builder.Logging.ClearProviders();
    builder.WebHost.UseUrls("http://127.0.0.1:" + port);
    WebApplication app = builder.Build();
    app.MapGet("/Chat.aspx", (HttpRequest r) => server.Chat(r));
    app.MapGet("/img/{name}", (string name) => Results.Bytes(server.blankJpeg, "image/jpeg"));
    app.MapGet("/emos/files.txt", () => Results.Text("Idle.csv\nWink.csv\n"));
    app.MapGet("/emos/{name}.csv", (string name) => Results.Text(NeutralAnimation()));
    app.MapGet("/translate_tts", (string tl, string q) => Speak(tl, q));
    app.Start();
    server.app = app;
    server.Url = app.Urls.First() + "/";
    return server;
  }

  public void WaitForShutdown()
  {
    app.WaitForShutdown();
  }

  IResult Chat(HttpRequest request)
  {
    Requests.Enqueue(request.QueryString.Value);
    string user = request.Query["user"];
    if (string.IsNullOrEmpty(user)) user = "user-" + Guid.NewGuid();
    string question = Regex.Replace(((string)request.Query["question"] ?? string.Empty).Trim(), @"\s+", " ");
    Console.WriteLine("Chat.aspx user=" + user + " question=" + question + " lat=" + request.Query["lat"] + " long=" + request.Query["long"]);
    string response = "<response/>";
    foreach (XmlElement rule in rules)
    {
      string pattern = "^" + string.Join("(.*)", rule.GetAttribute("pattern").Split('*').Select(Regex.Escape)) + "$";
      Match match = Regex.Match(question, pattern, RegexOptions.IgnoreCase);
      if (!match.Success) continue;
      XmlElement answer = (XmlElement)rule.SelectSingleNode("response");
      response = answer.OuterXml.Replace("<star />", match.Groups.Count > 1 ? match.Groups[1].Value : string.Empty);
      break;
    }
    return Results.Text("<?xml version='1.0'?><bot><user>" + user + "</user>" + response + "</bot>", "text/xml");
  }

  // a blank neutral animation: header, then 3000 rows of 18 numbers at 1/24 s
  static string NeutralAnimation()
  {
    StringBuilder csv = new StringBuilder("time;shapes 1-11;jaw x;jaw y;jaw z;head x;head y;head z\n");
    for (int row = 1; row <= 3000; row++)
      csv.Append((row / 24.0).ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture)).Append(string.Concat(Enumerable.Repeat(";0", 17))).Append('\n');
    return csv.ToString();
  }

  // the online TTS: espeak-ng speaks q in voice tl, lame makes it MP3
  static IResult Speak(string tl, string q)
  {
    string wav = Path.GetTempFileName(), mp3 = wav + ".mp3";
    try
    {
      if (Run("espeak-ng", "-v", tl, "-w", wav, q) != 0 || Run("lame", "--quiet", wav, mp3) != 0)
        return Results.StatusCode(500);
      return Results.Bytes(File.ReadAllBytes(mp3), "audio/mpeg");
    }
    finally
    {
      File.Delete(wav);
      File.Delete(mp3);
    }
  }

  static int Run(string program, params string[] args)
  {
    ProcessStartInfo start = new ProcessStartInfo(program) { RedirectStandardError = true };
    foreach (string arg in args) start.ArgumentList.Add(arg);
    using (Process process = Process.Start(start))
    {
      process.StandardError.ReadToEnd();
      process.WaitForExit();
      return process.ExitCode;
    }
  }
}
