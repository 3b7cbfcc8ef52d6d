// The stand-in phone on the console; see the README for its settings and commands.
// One line of input per action; standard input may be a script.
using FormatConvert.Phone;

// A waiting request takes the line as its answer; else the line is a command, or taps or types
// into a screen item; then the phone settles and the view is printed again.
var settings = PhoneSettings.From(args);
Console.WriteLine($"stand-in phone: {settings.Platform}, data {settings.DataDir}, server {settings.Server}");
var phone = await Phone.StartAsync(settings);
await phone.Settle();
await Print();

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line == "" && phone.PendingRequest == null)
        continue;
    if (line.StartsWith("#"))
        continue;
    Console.WriteLine("> " + line);
    try
    {
        if (phone.PendingRequest is Request request)
            await request.Answer(line);
        else if (line == "quit")
            break;
        else if (line == "back")
            await phone.Back();
        else if (line == "show")
        {
        }
        else if (line.StartsWith("wait"))
            await Task.Delay(TimeSpan.FromSeconds(double.Parse(line.Substring(4).Trim() is var s && s != "" ? s : "1")));
        else if (line.StartsWith("share "))
            await phone.ShareIntoApp(line.Substring(6).Trim());
        else
            await Act(line);
    }
    catch (Exception e)
    {
        Console.WriteLine("!! " + e.Message);
    }
    await phone.Settle();
    await Print();
}

async Task Act(string line)
{
    await phone.Run(() =>
    {
        var screen = Screen.Current();
        var parts = line.Split(' ', 2);
        var item = int.TryParse(parts[0], out int n) ? screen.Items.FirstOrDefault(i => i.Number == n) : screen.Find(line);
        if (item == null)
            throw new ArgumentException("nothing on the screen is " + line);
        if (item.Element != null && parts.Length == 2 && int.TryParse(parts[0], out _))
        {
            if (item.Type == null)
                throw new ArgumentException($"[{n}] takes no text");
            item.Type(parts[1]);
        }
        else
            item.Tap();
    });
}

async Task Print()
{
    if (phone.PendingRequest is Request request)
    {
        Console.WriteLine(">> " + request);
        return;
    }
    Console.WriteLine(await phone.Run(() => Screen.Current().Text));
}
