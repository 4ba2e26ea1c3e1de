// The phone stand-in's start: `--api <url>` points the app at the portal (the server stand-in),
// `--data <folder>` keeps the phone's preferences. Commands come from standard input, one a line.
using RadioOnline.Device;

string api = "http://127.0.0.1:5080/api";
string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".radioonline-device");
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--api")
        api = args[i + 1];
    else if (args[i] == "--data")
        data = args[i + 1];
}

var phone = Phone.Start(api, data);
phone.Quitting += () => Environment.Exit(0);
phone.Crashed += _ => Environment.Exit(1);
if (phone.Crash != null)
    return 1;
Console.WriteLine(phone.Show());
string? line;
while ((line = Console.ReadLine()) != null)
{
    Console.WriteLine("> " + line);
    try
    {
        Console.WriteLine(phone.Do(line));
    }
    catch (Exception ex) when (ex is ArgumentException or FormatException)
    {
        Console.WriteLine(ex.Message);
    }
}
return 0;
