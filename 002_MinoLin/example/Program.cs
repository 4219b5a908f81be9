// MinoLin's example: reads the devices table from a portal into an AllariaTable, renames one
// device, saves the change and prints the rows as the portal now has them.
// Usage: Example HOST:PORT DEVICEID NEWNAME
using MinoLin;

if (args.Length != 3)
{
    Console.Error.WriteLine("Usage: Example HOST:PORT DEVICEID NEWNAME");
    return 2;
}

var portal = new PortalSqlCalls(args[0])
{
    AccessToken = PortalSqlCalls.MakeTokenCode(DateTime.Now, 255, 1, true)
};
var devices = new AllariaTable<GALTEZADevices>(portal);
await devices.PrepareAllariaQueryAndReadResults("SELECT * FROM [GALTEZADevices] ORDER BY [DeviceId]");

GALTEZADevices? device = devices.Rows.FirstOrDefault(d => d.DeviceId == int.Parse(args[1]));
if (device == null)
{
    Console.Error.WriteLine($"No device {args[1]}.");
    return 1;
}
device.DeviceName = args[2];
await devices.UpdateAsync();

await devices.RefreshTable();
foreach (GALTEZADevices row in devices.Rows)
    Console.WriteLine($"{row.DeviceId}\t{row.DeviceName}");
return 0;

/// <summary>One row of the portal's GALTEZADevices table.</summary>
public class GALTEZADevices : AllariaRecord
{
    private int _deviceId;
    private string _deviceName = string.Empty;

    [PrimaryKey]
    public int DeviceId { get => _deviceId; set => SetProperty(ref _deviceId, value); }

    public string DeviceName { get => _deviceName; set => SetProperty(ref _deviceName, value); }
}
