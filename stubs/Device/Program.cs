// The phone's console: boots the app on a data folder (first argument, else PELREVIO_DEVICE_DATA, else
// ~/.pelrevio-device), prints the screen, then reads one command a line from standard input and prints the screen
// after each. A thin loop over Phone.
using Pelrevio.Device;

var dataDirectory = args.FirstOrDefault()
    ?? Environment.GetEnvironmentVariable("PELREVIO_DEVICE_DATA")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pelrevio-device");

Console.WriteLine($"phone: booting the app on {Path.GetFullPath(dataDirectory)} (help lists the commands)");
using var phone = Phone.Boot(dataDirectory);
Console.Write(phone.Screen());

while (true)
{
    Console.Write("> ");
    var line = Console.ReadLine();
    if (line == null) break;
    var verb = line.Trim().Split(' ', 2)[0].ToLowerInvariant();
    if (verb is "quit" or "exit") break;
    Console.Write(phone.Send(line));
    if (phone.IsKilled) break;
}
