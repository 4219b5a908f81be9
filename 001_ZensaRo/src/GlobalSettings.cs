/*
 * Holds the app's connection and device-registration settings in one shared object, keeps them in
 * MAUI Preferences, and turns them into authorized PortalSqlCalls connections. LoadData restores
 * saved values at startup. RegisterDeviceAsync binds a device code on the portal to this device's
 * GUID and saves the result. ValidateRegistration uses DeviceGuid to find the active registration
 * and build the PortalTokenCode that GetAuthorizedPortalConnection attaches to each connection.
 * The token lives only in memory, so after a restart the first GetAuthorizedPortalConnection call
 * validates again.
 */
using Microsoft.Maui.Storage;
using System;
using System.Threading.Tasks;
using MinoLin;
using ZensaRo.Models;

namespace ZensaRo
{
    public class GlobalSettings : IDisposable
    {
        /// <summary>
        /// Process-wide instance used by the rest of the app, so state written here, such as
        /// PortalTokenCode, is seen by every caller.
        /// </summary>
        public static GlobalSettings Instance { get; } = new GlobalSettings();

        public string ShowNetworkStatus { get; set; } = string.Empty;
        public string IpandPort { get; set; } = string.Empty;
        public Guid DeviceGuid { get; set; } = Guid.Empty;
        public string DeviceName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 15 and is saved only by SaveTimeout, not by SaveData.
        /// </summary>
        public int Timeout { get; set; } = 15;
        public string PortalTokenCode { get; set; } = string.Empty;
        public Microsoft.Maui.Networking.NetworkAccess NetworkStatus { get; set; } = Microsoft.Maui.Networking.NetworkAccess.None;

        public GlobalSettings()
        {
            DeviceId = 0;
            UserId = 0;
        }

        public int DeviceId { get; set; }
        public int UserId { get; set; }

        /// <summary>
        /// A property is overwritten only when its key exists, so a missing key keeps the current
        /// value. A stored DeviceGuid that fails to parse also leaves DeviceGuid unchanged. UserId
        /// and PortalTokenCode are never restored.
        /// </summary>
        public void LoadData()
        {
            if (Preferences.ContainsKey(nameof(IpandPort)))
                IpandPort = Preferences.Get(nameof(IpandPort), string.Empty);

            if (Preferences.ContainsKey(nameof(DeviceId)))
                DeviceId = Preferences.Get(nameof(DeviceId), 0);

            if (Preferences.ContainsKey(nameof(DeviceGuid)))
            {
                if (Guid.TryParse(Preferences.Get(nameof(DeviceGuid), string.Empty), out var outguid))
                    DeviceGuid = outguid;
            }

            if (Preferences.ContainsKey(nameof(DeviceName)))
                DeviceName = Preferences.Get(nameof(DeviceName), string.Empty);

            if (Preferences.ContainsKey(nameof(Timeout)))
                Timeout = Preferences.Get(nameof(Timeout), 15);
        }

        public void LogOut()
        {
            UserId = 0;
        }

        /// <summary>
        /// DeviceGuid is stored as its string form, which LoadData parses back with Guid.TryParse.
        /// </summary>
        public void SaveData()
        {
            Preferences.Set(nameof(IpandPort), IpandPort);
            Preferences.Set(nameof(DeviceId), DeviceId);
            Preferences.Set(nameof(DeviceName), DeviceName);
            Preferences.Set(nameof(DeviceGuid), DeviceGuid.ToString());
        }

        public void SaveTimeout()
        {
            Preferences.Set(nameof(Timeout), Timeout);
        }

        /// <summary>
        /// Turns the stored "host,port" form into "host:port", so "alpha,5000" becomes
        /// "alpha:5000". Null gives an empty string, as does a value with no comma or with more
        /// than one.
        /// </summary>
        private string MakeAllariaAddress(string? pfaipandport)
        {
            if (pfaipandport == null)
                return string.Empty;

            string[] values = pfaipandport.Split(',');
            if (values.Length == 2)
                return $"{values[0]}:{values[1]}";
            else
                return string.Empty;
        }

        public async Task<PortalSqlCalls> GetAuthorizedPortalConnection()
        {
            var sqlcalls = new PortalSqlCalls(MakeAllariaAddress(IpandPort));
            string? tokencode = PortalTokenCode;
            sqlcalls.AccessToken = tokencode;

            // Validation runs only when no token is cached. If it returns false, the connection is
            // returned with the empty token, and exceptions from ValidateRegistration reach the
            // caller.
            if (string.IsNullOrEmpty(tokencode))
            {
                //now validate the registration codes
                if (await ValidateRegistration())
                {
                    tokencode = PortalTokenCode;
                    sqlcalls.AccessToken = tokencode;
                }
            }
            return sqlcalls;
        }

        /// <summary>
        /// Attmpt to register the device with the portal.  This function can throw
        /// exceptions.
        /// </summary>
        public async Task<string> RegisterDeviceAsync(string deviceName, string ipAndPort, string myguid)
        {
            var sqlcalls = new PortalSqlCalls(MakeAllariaAddress(ipAndPort));
            //we need to tell the server what app key is being used
            sqlcalls.AccessToken = PortalSqlCalls.MakeTokenCode(DateTime.Now, 255, 1, true);

            // Single quotes in the device code are doubled so the value stays inside the SQL
            // string literal.
            var dbstr = "SELECT * FROM [GALTEZADeviceProduct] where [ProductID]=1 and DeviceCode='" + deviceName?.Replace("'", "''") + "'";
            var GALTEZADeviceProduct = new AllariaTable<GALTEZADeviceProduct>() { PortalInterfaceCalls = sqlcalls };
            GALTEZADeviceProduct.Rows.UseContextPost = true;
            await GALTEZADeviceProduct.PrepareAllariaQueryAndReadResults(dbstr, nameof(GALTEZADeviceProduct)).ConfigureAwait(false);

            // DeviceGuid is replaced before the checks below, so it stays changed even when one of
            // them throws. An unparsable myguid keeps the previous value.
            if (Guid.TryParse(myguid, out var guid))
                DeviceGuid = guid;

            // No row means the code is unknown for product 1, and an active row means it is
            // already registered. Both cases stop registration with a message meant for the user.
            if (GALTEZADeviceProduct.Rows.Count == 0)
                throw new Exception("Device Id not found. Please verify you have the correct device Id and try again.");

            if (GALTEZADeviceProduct.Rows[0].ProductActive == true)
                throw new Exception("Device Id is already activated. Please verify you have the correct device Id and try again.");

            GALTEZADeviceProduct.Rows[0].DeviceGuid = DeviceGuid;
            GALTEZADeviceProduct.Rows[0].RegistrationDate = DateTime.Now;
            GALTEZADeviceProduct.Rows[0].AllariaModified = AllariaRecordStatus.Modified;

            await GALTEZADeviceProduct.UpdateAsync();

            //get the device information
            var dbstr2 = $"SELECT * FROM [GALTEZADevices] where [DeviceId]={GALTEZADeviceProduct.Rows[0].DeviceID};";
            var GALTEZADevices = new AllariaTable<GALTEZADevices>() { PortalInterfaceCalls = sqlcalls };
            await GALTEZADevices.PrepareAllariaQueryAndReadResults(dbstr2, nameof(GALTEZADevices)).ConfigureAwait(false);

            // Settings are changed and saved only after the update and the device lookup both
            // succeed. DeviceID is nullable and falls back to 0.
            IpandPort = ipAndPort;
            DeviceName = GALTEZADevices.Rows[0].DeviceName;
            DeviceId = GALTEZADeviceProduct.Rows[0].DeviceID ?? 0;
            SaveData();

            return GALTEZADevices.Rows[0].DeviceName;
        }

        public async Task<bool> ValidateRegistration()
        {
            var sqlcalls = new PortalSqlCalls(MakeAllariaAddress(IpandPort));
            sqlcalls.AccessToken = PortalSqlCalls.MakeTokenCode(DateTime.Now, 255, 1, true); //we need to tell the server what app key is being used

            // Only active product rows match, so a registration that is not active yields no
            // token.
            var dbstr = $"SELECT [ID] FROM [GALTEZADeviceProduct] where [ProductActive]=1 and DeviceGuid='{DeviceGuid}'";

            try
            {
                var result = await sqlcalls.ExecuteScalerAsync(dbstr, 0, false).ConfigureAwait(false);
                // A null scalar is treated as an error, while an ID of 0 falls through and returns
                // false.
                if (result == null)
                    throw new Exception("Problem with the device registration");

                var id = (int)result;
                if (id != 0)
                {
                    //next we need to get an access code
                    var tokencode = PortalSqlCalls.MakeTokenCode(DateTime.Now, id, 1, false);
                    // The token is stored before TokenAccessAsync runs, so it stays set even if
                    // that call throws.
                    PortalTokenCode = tokencode;
                    await sqlcalls.TokenAccessAsync(tokencode, true).ConfigureAwait(false);
                    return true;
                }
            }
            catch (Exception)
            {
                // Both branches rethrow; when a debugger is attached it breaks here first so the
                // failure can be inspected.
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                    throw;
                }
                else
                {
                    throw;
                }
            }
            return false;
        }

        public void Dispose()
        {
        }
    }
}
