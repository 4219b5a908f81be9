// The handheld stand-in: runs ZensaRo as its Android device would, one command a line from
// standard input (type "help" for the list). Usage: Handheld [--data FOLDER]
using Handheld;

string data = args.Length == 2 && args[0] == "--data" ? args[1] : Path.Combine(Environment.CurrentDirectory, "handheld-data");
var device = new HandheldDevice(data, Console.Out);
device.Start();
Console.Write(HandheldDevice.Prompt);
while (Console.ReadLine() is string line)
{
    if (!device.Run(line))
        break;
    Console.Write(HandheldDevice.Prompt);
}
return 0;
