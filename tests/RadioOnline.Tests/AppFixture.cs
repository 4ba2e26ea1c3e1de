using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Maui.Networking;
using Newtonsoft.Json.Linq;
using RadioOnline.Device;
using RadioOnline.Server;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace RadioOnline.Tests;

// One app for all the tests, as App's statics allow: the server stand-in on a free loopback port,
// with the shipped data made quicker to walk (songs of 8 s by one artist, a programme on the air all
// day, four more salsa episodes), and the phone stand-in started against it.
public class AppFixture : IDisposable
{
    readonly WebApplication web;
    readonly PrintedLines printed = new PrintedLines();

    public PortalServer Server { get; }
    public Phone Phone { get; }
    public string Base { get; }
    public string Home { get; } = Directory.CreateTempSubdirectory("radioonline-home").FullName;

    public AppFixture()
    {
        var data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
        data["info_app"]!["color_primario"] = "#1E88E5";
        foreach (var song in data["playlist"]!)
        {
            song["duration"] = 8;
            song["artist"] = "Carlos Vives";
        }
        var allDay = new JArray(Enum.GetNames<DayOfWeek>().Select(day => new JArray(day, "00:00:00", "23:59:59")));
        ((JArray)data["programas"]!).Add(new JObject
        {
            ["id"] = 9, ["nombre"] = "Al Aire Todo el Día", ["descripcion_corta"] = "Siempre contigo.",
            ["descripcion_larga"] = "La radio que nunca duerme.", ["imagen"] = "{base}/img/al-aire.png", ["en_vivo"] = "1", ["horarios"] = allDay
        });
        for (int i = 1; i <= 4; i++)
            ((JArray)data["episodios"]!).Add(new JObject
            {
                ["id"] = 200 + i, ["titulo"] = $"Salsa de archivo {i}", ["descripcion"] = "Grabaciones de archivo.", ["imagen"] = "{base}/img/archivo.png",
                ["categoria"] = 1, ["fecha"] = $"2026-09-0{i}", ["duracion"] = "00:20:00"
            });
        string file = Path.Combine(Home, "data.json");
        File.WriteAllText(file, data.ToString());

        web = PortalServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--data", file, "--uploads", Path.Combine(Home, "uploads") }, out var server);
        Server = server;
        web.StartAsync().GetAwaiter().GetResult();
        Base = web.Urls.First();

        Environment.SetEnvironmentVariable("HOME", Home);
        Console.SetOut(printed);
        DeviceConnectivity.Forced = NetworkAccess.Internet;
        Phone = Phone.Start(Base + "/api", Path.Combine(Home, "device"));
    }

    public int Mark => printed.Count;

    public List<string> Printed(int mark) => printed.Since(mark);

    public bool WaitFor(Func<bool> condition, double seconds)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > until)
                return false;
            Thread.Sleep(200);
        }
        return true;
    }

    // What the server answers now, read as the app reads it.
    public JObject Get(string endpoint)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("X-API-KEY", "YOUR_API_KEY");
        return JObject.Parse(http.GetStringAsync($"{Base}/api/mobile/{endpoint}?radio=157").GetAwaiter().GetResult());
    }

    public void Dispose() => web.StopAsync().GetAwaiter().GetResult();

    class PrintedLines : TextWriter
    {
        readonly List<string> lines = new List<string>();
        readonly StringBuilder line = new StringBuilder();

        public override Encoding Encoding => Encoding.UTF8;

        public int Count
        {
            get { lock (lines) return lines.Count; }
        }

        public List<string> Since(int mark)
        {
            lock (lines)
                return lines.Skip(mark).ToList();
        }

        public override void Write(char value)
        {
            lock (lines)
            {
                if (value == '\n')
                {
                    lines.Add(line.ToString());
                    line.Clear();
                }
                else if (value != '\r')
                    line.Append(value);
            }
        }
    }
}

// The tests share one app, so they run in the order of their names.
public class ByName : ITestCaseOrderer
{
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
        testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
}

public static class ScreenText
{
    // The value shown for a named element: "songName: La Gota Fría" gives "La Gota Fría".
    public static string Value(this string screen, string name) =>
        Regex.Match(screen, $@"^\s*{Regex.Escape(name)}: (.*)$", RegexOptions.Multiline).Groups[1].Value;

    // The rows of a list or collection, in order.
    public static List<string> Rows(this string screen, string name) =>
        Regex.Match(screen, $@"^\s*{Regex.Escape(name)}: (list|collection):\n((\s+\d+\. .*\n)*)", RegexOptions.Multiline).Groups[2].Value
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(r => Regex.Replace(r, @"^\s+\d+\. ", "")).ToList();
}
