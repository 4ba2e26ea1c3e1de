// Part of the phone stand-in: the platform's implementations of the Essentials services that the
// app calls, installed through their internal SetDefault/SetCurrent as a platform does. Opening a
// link, sharing, mailing and calling print what the phone would show: "[open] <uri>", "[share] ...",
// "[email] ...", "[call] <number>".
using System.Net.NetworkInformation;
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Newtonsoft.Json.Linq;

namespace RadioOnline.Device;

public static class Essentials
{
    public static void Install(string dataFolder)
    {
        Directory.CreateDirectory(dataFolder);
        var preferences = new DevicePreferences(Path.Combine(dataFolder, "preferences.json"));
        var appInfo = new DeviceAppInfo();
        var services = new Actions();
        Set(typeof(Preferences), "SetDefault", preferences);
        Set(typeof(Connectivity), "SetCurrent", new DeviceConnectivity());
        Set(typeof(DeviceDisplay), "SetCurrent", new DeviceScreen());
        Set(typeof(DeviceInfo), "SetCurrent", new DeviceInformation());
        Set(typeof(AppInfo), "SetCurrent", appInfo);
        Set(typeof(VersionTracking), "SetDefault", new DeviceVersionTracking(preferences, appInfo));
        Set(typeof(Launcher), "SetDefault", services);
        Set(typeof(Browser), "SetDefault", services);
        Set(typeof(Share), "SetDefault", services);
        Set(typeof(Email), "SetDefault", services);
        Set(typeof(PhoneDialer), "SetDefault", services);
    }

    static void Set(Type type, string method, object implementation) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, new[] { implementation });
}

// Kept in a JSON file, so that they last between runs.
public class DevicePreferences : IPreferences
{
    readonly string file;
    readonly JObject values;

    public DevicePreferences(string file)
    {
        this.file = file;
        values = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
    }

    static string Key(string key, string? sharedName) => string.IsNullOrEmpty(sharedName) ? key : sharedName + "/" + key;

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (values)
            return values.ContainsKey(Key(key, sharedName));
    }

    public void Remove(string key, string? sharedName = null) => Change(() => values.Remove(Key(key, sharedName)));

    public void Clear(string? sharedName = null) => Change(() =>
    {
        foreach (var property in values.Properties().ToList())
            if (string.IsNullOrEmpty(sharedName) ? !property.Name.Contains('/') : property.Name.StartsWith(sharedName + "/"))
                property.Remove();
    });

    /// <summary>
    /// Any value that Json.NET can serialize is stored here and read back through Get, whereas
    /// MAUI's Preferences accepts only simple types such as strings, numbers, bool and dates, and
    /// throws NotSupportedException for the rest.
    /// </summary>
    public void Set<T>(string key, T value, string? sharedName = null) =>
        Change(() => values[Key(key, sharedName)] = value == null ? JValue.CreateNull() : JToken.FromObject(value));

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (values)
            return values.TryGetValue(Key(key, sharedName), out var value) ? value.ToObject<T>()! : defaultValue;
    }

    void Change(Action change)
    {
        lock (values)
        {
            change();
            File.WriteAllText(file, values.ToString());
        }
    }
}

// Internet when a network interface other than loopback is up; `unshare -n` gives a start with none.
public class DeviceConnectivity : IConnectivity
{
    public static NetworkAccess? Forced { get; set; }

    static IEnumerable<NetworkInterface> Up() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);

    public NetworkAccess NetworkAccess => Forced ?? (Up().Any() ? NetworkAccess.Internet : NetworkAccess.None);

    public IEnumerable<ConnectionProfile> ConnectionProfiles => Up().Select(n =>
        n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? ConnectionProfile.WiFi : ConnectionProfile.Ethernet).Distinct();

    /// <summary>
    /// Handlers are dropped, so ConnectivityChanged never fires, even when Forced or the interfaces
    /// change; MAUI raises it whenever network access changes.
    /// </summary>
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
}

// A phone screen 1080 px wide at a density of 2.75, so 392 units.
class DeviceScreen : IDeviceDisplay
{
    /// <summary>
    /// KeepScreenOn is only stored; nothing here keeps a screen awake.
    /// </summary>
    public bool KeepScreenOn { get; set; }
    public DisplayInfo MainDisplayInfo { get; } = new DisplayInfo(1080, 2400, 2.75, DisplayOrientation.Portrait, DisplayRotation.Rotation0);
    /// <summary>
    /// The display info is fixed and MainDisplayInfoChanged drops its handlers, unlike MAUI, which
    /// reports rotation and other changes.
    /// </summary>
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}

class DeviceInformation : IDeviceInfo
{
    /// <summary>
    /// Model and Manufacturer give the host's OS description and processor architecture, not a
    /// device model and maker as MAUI does.
    /// </summary>
    public string Model => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
    public string Manufacturer => System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString();
    public string Name => Environment.MachineName;
    public string VersionString => Environment.OSVersion.Version.ToString();
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform => DevicePlatform.Create(Environment.OSVersion.Platform.ToString());
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Physical;
}

class DeviceAppInfo : IAppInfo
{
    static readonly AssemblyName app = typeof(RadioOnline.App).Assembly.GetName();

    public string PackageName => app.Name!;
    public string Name => app.Name!;
    public string VersionString => Version.ToString(3);
    public Version Version => app.Version!;
    public string BuildString => Version.Revision.ToString();
    public void ShowSettingsUI() => Console.WriteLine("[settings] " + Name);
    /// <summary>
    /// This is always Light, whereas MAUI reports the system's current theme.
    /// </summary>
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

// The versions this device has run, kept in its preferences.
class DeviceVersionTracking : IVersionTracking
{
    readonly IPreferences preferences;
    readonly IAppInfo appInfo;
    readonly List<string> versions;
    readonly List<string> builds;
    readonly bool firstEver;

    public DeviceVersionTracking(IPreferences preferences, IAppInfo appInfo)
    {
        this.preferences = preferences;
        this.appInfo = appInfo;
        firstEver = !preferences.ContainsKey("versions", "versiontracking");
        versions = preferences.Get("versions", "", "versiontracking").Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
        builds = preferences.Get("builds", "", "versiontracking").Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
        Track();
    }

    public void Track()
    {
        IsFirstLaunchForCurrentVersion = !versions.Contains(CurrentVersion);
        IsFirstLaunchForCurrentBuild = !builds.Contains(CurrentBuild);
        if (IsFirstLaunchForCurrentVersion)
            versions.Add(CurrentVersion);
        if (IsFirstLaunchForCurrentBuild)
            builds.Add(CurrentBuild);
        preferences.Set("versions", string.Join('|', versions), "versiontracking");
        preferences.Set("builds", string.Join('|', builds), "versiontracking");
    }

    public bool IsFirstLaunchEver => firstEver;
    public bool IsFirstLaunchForCurrentVersion { get; private set; }
    public bool IsFirstLaunchForCurrentBuild { get; private set; }
    public string CurrentVersion => appInfo.VersionString;
    public string CurrentBuild => appInfo.BuildString;
    public string? PreviousVersion => versions.Count > 1 ? versions[^2] : null;
    public string? PreviousBuild => builds.Count > 1 ? builds[^2] : null;
    public string? FirstInstalledVersion => versions.FirstOrDefault();
    public string? FirstInstalledBuild => builds.FirstOrDefault();
    public IReadOnlyList<string> VersionHistory => versions;
    public IReadOnlyList<string> BuildHistory => builds;
    public bool IsFirstLaunchForVersion(string version) => CurrentVersion == version && IsFirstLaunchForCurrentVersion;
    public bool IsFirstLaunchForBuild(string build) => CurrentBuild == build && IsFirstLaunchForCurrentBuild;
}

class Actions : ILauncher, IBrowser, IShare, IEmail, IPhoneDialer
{
    static Task<bool> Opened(string what)
    {
        Console.WriteLine("[open] " + what);
        return Task.FromResult(true);
    }

    /// <summary>
    /// CanOpenAsync and TryOpenAsync always answer true; MAUI's check whether some app can open the
    /// URI, and its TryOpenAsync returns false when none can.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) => Opened(uri.ToString());
    public Task<bool> OpenAsync(OpenFileRequest request) => Opened(request.File?.FullPath ?? "");
    public Task<bool> TryOpenAsync(Uri uri) => Opened(uri.ToString());
    /// <summary>
    /// The BrowserLaunchOptions are ignored, and the URI is only printed.
    /// </summary>
    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Opened(uri.ToString());

    public Task RequestAsync(ShareTextRequest request)
    {
        Console.WriteLine($"[share] {request.Title}: {request.Text}{(request.Uri != null ? " " + request.Uri : "")}");
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareFileRequest request)
    {
        Console.WriteLine($"[share] {request.Title}: {request.File?.FullPath}");
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareMultipleFilesRequest request)
    {
        Console.WriteLine($"[share] {request.Title}: {string.Join(", ", request.Files?.Select(f => f.FullPath) ?? [])}");
        return Task.CompletedTask;
    }

    public bool IsComposeSupported => true;

    public Task ComposeAsync(EmailMessage? message)
    {
        Console.WriteLine($"[email] {string.Join(", ", message?.To ?? [])}: {message?.Subject} — {message?.Body}");
        return Task.CompletedTask;
    }

    public bool IsSupported => true;

    public void Open(string? number) => Console.WriteLine("[call] " + number);
}
