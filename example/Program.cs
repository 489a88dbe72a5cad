// Uses the Core library as its caller does. Arguments: EMAIL PASSWORD PLAN.
using SttApp.Core;

// The exit code is 2 for a wrong argument count, 1 for any ApiException and 0 when every step
// succeeds.
if (args.Length != 3)
{
    Console.Error.WriteLine("usage: example EMAIL PASSWORD PLAN");
    return 2;
}
var settings = AppSettings.Load();
var api = new ApiClient(settings.ApiBaseUrl);
var auth = new AuthService(api);
try
{
    // A taken email falls back to logging in, so the example can be run again with the same
    // account.
    try { await auth.RegisterAsync(args[0], args[1]); }
    catch (ApiException e) when (e.Code == "email_taken") { await auth.LoginAsync(args[0], args[1]); }
    Console.WriteLine($"Signed in as {auth.CurrentUser?.Email}; verification required: {auth.RequireVerification}");
    Console.WriteLine($"Deepgram token: {(await api.GetDeepgramTokenAsync()).Token}");

    long received = 0;
    using (var capture = new AudioCapture())
    {
        // Interlocked is used because chunks may arrive on a thread other than the one that reads
        // the total later.
        capture.DataAvailable += chunk => Interlocked.Add(ref received, chunk.Length);
        capture.Start(settings.MicDeviceName);
        await Task.Delay(TimeSpan.FromSeconds(2));
    }
    Console.WriteLine($"Captured {received} bytes");
    // Integer division drops any partial second: if Format runs at 32000 bytes per second, 70000
    // bytes report 2 seconds.
    var seconds = (int)(received / AudioCapture.Format.AverageBytesPerSecond);
    // Each run sends a new GUID as its session id.
    var usage = await api.ReportUsageAsync(Guid.NewGuid().ToString(), seconds);
    Console.WriteLine($"Reported {seconds} s; used in all: {usage.UsedSeconds} s");

    Console.WriteLine($"Checkout: {await auth.CreateCheckoutAsync(args[2])}");
    Console.WriteLine($"Microphones: {string.Join(", ", AudioCapture.Devices())}");
    foreach (var browser in Browsers.Installed())
        Console.WriteLine($"Browser: {browser.Name} ({browser.Path})");
    return 0;
}
catch (ApiException e)
{
    Console.Error.WriteLine($"{e.Code}: {e.Message}");
    return 1;
}
