/*
 * Runs SQL and related commands on a remote portal server over TCP, and builds access token codes.
 * Each instance method follows the same sequence: get a connection from the shared Pfatcp object
 * for the stored address and port, fill a CogPortalCall with a function code, the AccessToken and
 * call-specific data, and serialize it into a rewound MemoryStream. It then writes that as one
 * packet, reads one reply packet and deserializes it into a result object. The methods differ in
 * how failures surface: the scalar, non-query and transaction calls throw, ExecuteReaderAsync
 * throws only for server-reported errors, and the read, version and token calls report failures
 * inside the returned object. MakeTokenCode is static and shares no state with the network calls.
 */
using SharedCode;
namespace MinoLin
{
    public class PortalSqlCalls : ISqlInterfaceCalls, IDisposable
    {
        /// <summary>
        /// Connection object shared by every request method; each one calls GetConnectionAsync on
        /// it before writing its packet.
        /// </summary>
        internal CrossTcpip Pfatcp;
        public PortalSqlCalls(string ip, int port)
        {
            // Port 45000 stays in place unless a positive port is passed, so zero or negative
            // values fall back to it.
            SqlPort = 45000;
            if (port > 0) SqlPort = port;
            SqlIpAddress = ip;
            Pfatcp = new CrossTcpip();
        }
        public PortalSqlCalls(string ipAndPort)
        {
            string? addr;
            int port;
            // Splits the combined string on ':'; a null address becomes an empty string, and the
            // port is used exactly as returned, without the 45000 fallback of the other
            // constructor.
            Helpers.SplitIPaddress(ipAndPort, out addr, out port, ':');
            SqlPort = port;
            SqlIpAddress = addr ?? string.Empty;
            Pfatcp = new CrossTcpip();
        }
        private int SqlPort { get; }
        private string SqlIpAddress { get; }
        private int ProductId { get; set; }
        private string DeviceGuid { get; set; } = string.Empty;
        /// <summary>
        /// Sent as the Token of every request except TokenAccessAsync, which sends its own token
        /// argument instead.
        /// </summary>
        public string AccessToken { get; set; } = string.Empty;
        //=================================================================
        //  This will send the SQl statment to the SQL server and return the scalar result.
        //=================================================================
        public async Task<object> ExecuteScalerAsync(string sqlStatement, int transactionId = 0, bool admin = false, object?[]? parameters = null)
        {
            return await ExecuteNonReaderAsync(sqlStatement, transactionId, admin, parameters);
        }
        public async Task<T> ExecuteScalerAsync<T>(string sqlStatement, int transactionId = 0, bool admin = false, object?[]? parameters = null)
        {
            // A value already of type T is cast directly; otherwise Convert.ChangeType converts
            // it, for example a boxed long 5 becomes int 5 for T=int. Any failure, including a
            // null result with a value-type T, yields default(T), so a returned 0 or null cannot
            // be told apart from a failed conversion.
            var value = await ExecuteNonReaderAsync(sqlStatement, transactionId, admin, parameters);
            try
            {
                return value is T ? (T)value : (T)Convert.ChangeType(value, typeof(T));
            }
            catch (InvalidCastException)
            {
                return default(T);
            }
            catch (Exception)
            {
                return default(T);
            }        }
        /// <summary>
        /// Serves both ExecuteScalerAsync overloads. Exceptions from connecting, writing, reading
        /// or deserializing are rethrown as AllariaException with only the message kept. That
        /// includes the AllariaWriteException thrown inside the try. A decoded reply with Error
        /// unset returns its Data.
        /// </summary>
        private async Task<object> ExecuteNonReaderAsync(string sqlStatement, int transactionId, bool admin = false, object?[]? parameters = null)
        {
            CogSqlResults res = new();
            try
            {
                await Pfatcp.GetConnectionAsync(this.SqlIpAddress, this.SqlPort).ConfigureAwait(false);
                var ts = new CogPortalCall();
                ts.FCall = FunctionCallsEnum.ExecuteScalerAsync;
                ts.AdminFlag = admin;
                ts.SqlCommandString = sqlStatement;
                ts.Token = this.AccessToken;
                ts.TransactionId = transactionId;
                ts.Parameters = parameters;
                MemoryStream m = new() { Position = 0 };
                var ser = new CsonSerializer();
                ts.Serialize(ser, ref m);
                m.Flush();
                // Rewinds the stream after serializing so WritePacketAsync sends the request from
                // its first byte.
                m.Position = 0;
                if (!(await Pfatcp.WritePacketAsync(m, true, true).ConfigureAwait(false)))
                {
                    throw new AllariaWriteException("ExecuteScaler write to portal failed");
                }
                // The reply stream replaces m and is decoded with the same CsonSerializer instance
                // that encoded the request.
                m = await Pfatcp.ReadPacketAsync().ConfigureAwait(false);
                res.DeSerialize(ser, ref m);
            }
            catch (Exception ex)
            {
                throw new AllariaException(ex.Message);
            }
            if (!res.Error) return res.Data;
            // For a server-reported error, Data chooses the exception. A non-integer gives a plain
            // Exception with the message, the codes -999 and -998 give PortalValidationException,
            // and any other integer gives AllariaException.
            if (!(res.Data is int)) throw new Exception(res.Message);
            var errorcode = (int)res.Data;
            if ((errorcode == -999) || (errorcode == -998)) throw new PortalValidationException(errorcode);
            throw new AllariaException(res.Message);
        }
        //=================================================================
        //  This will send the SQl statement to the SQL server and return the number of rows effected.
        //=================================================================
        public async Task<int> ExecuteNonQueryAsync(string sqlStatement, int transactionId, bool admin = false)
        {
            // Sends only the SQL text with no parameters, and on success returns the reply's
            // ReadPort as the count rather than Data. Transport failures, including the write
            // failure below, surface as AllariaWriteException.
            CogSqlResults res = new();
            try
            {
                await Pfatcp.GetConnectionAsync(this.SqlIpAddress, this.SqlPort).ConfigureAwait(false);
                var ts = new CogPortalCall();
                ts.FCall = FunctionCallsEnum.ExecuteNonQueryAsync;
                ts.AdminFlag = admin;
                ts.SqlCommandString = sqlStatement;
                ts.Token = this.AccessToken;
                ts.TransactionId = transactionId;
                MemoryStream m = new() { Position = 0 };
                var ser = new CsonSerializer();
                ts.Serialize(ser, ref m);
                m.Flush();
                m.Position = 0;
                if (!(await Pfatcp.WritePacketAsync(m, true, true).ConfigureAwait(false)))
                {
                    throw new AllariaWriteException("ExecuteNonQuery write to portal failed");
                }
                m = await Pfatcp.ReadPacketAsync().ConfigureAwait(false);
                res.DeSerialize(ser, ref m);
            }
            catch (Exception ex)
            {
                throw new AllariaWriteException(ex.Message);
            }
            if (!res.Error) return res.ReadPort;
            // Mirrors the scalar error rules, except that a non-integer Data raises
            // AllariaTransactionException and other integer codes raise AllariaWriteException.
            if (!(res.Data is int)) throw new AllariaTransactionException(res.Message);
            var errorcode = (int)res.Data;
            if ((errorcode == -999) || (errorcode == -998)) throw new PortalValidationException(errorcode);
            throw new AllariaWriteException(res.Message);
        }
        /// <summary>
        /// Sends the action as the single parameter, with no SQL text and without setting
        /// AdminFlag, and returns ReadPort on success. Transport failures become
        /// AllariaTransactionException; server errors follow the same Data rules as the other
        /// throwing calls.
        /// </summary>
        public async Task<int> TransactionMaintAsync(int transactionId, TransactionActionEnum action)
        {
            CogSqlResults res = new();
            try
            {
                Object[] parms = new Object[1];
                parms[0] = action;
                await Pfatcp.GetConnectionAsync(this.SqlIpAddress, this.SqlPort).ConfigureAwait(false);
                var ts = new CogPortalCall();
                ts.FCall = FunctionCallsEnum.TransactionMaint;
                ts.Token = this.AccessToken;
                ts.TransactionId = transactionId;
                ts.Parameters = parms;
                MemoryStream m = new() { Position = 0 };
                var ser = new CsonSerializer();
                ts.Serialize(ser, ref m);
                m.Flush();
                m.Position = 0;
                if (!(await Pfatcp.WritePacketAsync(m, true, true).ConfigureAwait(false)))
                {
                    throw new AllariaTransactionException("Transaction maintenance write to portal failed");
                }
                m = await Pfatcp.ReadPacketAsync().ConfigureAwait(false);
                res.DeSerialize(ser, ref m);
            }
            catch (Exception ex)
            {
                throw new AllariaTransactionException(ex.Message);
            }
            if (!res.Error) return res.ReadPort;
            if (!(res.Data is int)) throw new Exception(res.Message);
            var errorcode = (int)res.Data;
            if ((errorcode == -999) || (errorcode == -998)) throw new PortalValidationException(errorcode);
            throw new AllariaTransactionException(res.Message);
        }
        //=================================================================
        //  This will send the SQl statement to the server.  This can be any valid sql
        //  update or select. This will return a class that contains any error and
        //  if isreader true it will return the port # to make further read calls to.  The reader should be finished
        //  and disposed by the caller.
        //=================================================================
        public async Task<CogSqlResults> ExecuteReaderAsync(string sqlStatement, int transactionId = 0, bool admin = false, object?[]? parameters = null)
        {
            // Unlike the scalar and non-query calls, transport failures are caught and returned as
            // a result with Error set and the exception message. A server-reported error in a
            // decoded reply still throws under the usual Data rules.
            var res = new CogSqlResults();
            try
            {
                await Pfatcp.GetConnectionAsync(this.SqlIpAddress, this.SqlPort).ConfigureAwait(false);
                var ts = new CogPortalCall();
                ts.FCall = FunctionCallsEnum.ExecuteReaderAsync;
                ts.AdminFlag = admin;
                ts.SqlCommandString = sqlStatement;
                ts.Token = this.AccessToken;
                ts.TransactionId = transactionId;
                ts.Parameters = parameters;
                MemoryStream m = new() { Position = 0 };
                var ser = new CsonSerializer();
                ts.Serialize(ser, ref m);
                m.Flush();
                m.Position = 0;
                if (!(await Pfatcp.WritePacketAsync(m, true, true).ConfigureAwait(false)))
                {
                    // Caught just below and turned into an error result, so this exception never
                    // reaches the caller.
                    throw new AllariaReadException("ExecuteReader write to portal failed");
                }
                m = await Pfatcp.ReadPacketAsync().ConfigureAwait(false);
                res.DeSerialize(ser, ref m);
            }
            catch (Exception ex)
            {
                res.Error = true;
                res.Message = ex.Message;
                return res;
            }
            if (!res.Error) return res;
            if (!(res.Data is int)) throw new Exception(res.Message);
            var errorcode = (int)res.Data;
            if ((errorcode == -999) || (errorcode == -998)) throw new PortalValidationException(errorcode);
            throw new AllariaReadException(res.Message);
        }
        //=================================================================
        //  Reades a max of buffersize bytes of data and returns.  The calling program must loop
        //  until res.Finished == true
        //=================================================================
        public async Task<CogSqlDataSet> ReadAsync(int readerId, int buffersize = 90000)
        {
            // Nothing escapes this method: a failed write or any exception sets both Error and
            // Finished, so a caller looping until Finished stops instead of asking again.
            var res = new CogSqlDataSet();
            try
            {
                await Pfatcp.GetConnectionAsync(this.SqlIpAddress, this.SqlPort).ConfigureAwait(false);
                // The reader id goes first and the requested chunk size second in the positional
                // parameter array; no SQL text or transaction id is sent.
                Object[] parms = new Object[2];
                parms[0] = readerId;
                parms[1] = buffersize;
                var ts = new CogPortalCall();
                ts.FCall = FunctionCallsEnum.ReadDataAsync;
                ts.Token = this.AccessToken;
                ts.Parameters = parms;
                MemoryStream m = new() { Position = 0 };
                var ser = new CsonSerializer();
                ts.Serialize(ser, ref m);
                m.Flush();
                m.Position = 0;
                if (!(await Pfatcp.WritePacketAsync(m, true, true).ConfigureAwait(false)))
                {
                    res.Error = true;
                    res.Finished = true;
                    res.ErrorMsg = "Communication lost to server.";
                    return res;
                }
                m = await Pfatcp.ReadPacketAsync().ConfigureAwait(false);
                res.DeSerialize(ser, ref m);
            }
            catch (Exception ex)
            {
                res.Error = true;
                res.Finished = true;
                res.ErrorMsg = ex.Message;
            }
            return res;
        }
        //=================================================================
        //  This will retrieve the the current database version in a client/portal/sql server configuration. 
        //=================================================================
        public async Task<CogSqlResults> GetVersionAsync(string guid, int productId)
        {
            // A failed write or any exception is returned with Error set and the text in Message,
            // and nothing is thrown. A decoded reply is returned as is, even when the server set
            // its Error flag.
            var res = new CogSqlResults();
            try
            {
                await Pfatcp.GetConnectionAsync(this.SqlIpAddress, this.SqlPort).ConfigureAwait(false);
                var ts = new CogPortalCall();
                ts.FCall = FunctionCallsEnum.GetVersionAsync;
                ts.AdminFlag = false;
                ts.Token = this.AccessToken;
                MemoryStream m = new() { Position = 0 };
                var ser = new CsonSerializer();
                ts.Serialize(ser, ref m);
                m.Flush();
                m.Position = 0;
                if (!(await Pfatcp.WritePacketAsync(m, true, true).ConfigureAwait(false)))
                {
                    res.Error = true;
                    res.Message = "Sending request failed.";
                    return res;
                }
                m = await Pfatcp.ReadPacketAsync().ConfigureAwait(false);
                res.DeSerialize(ser, ref m);
                return res;
            }
            catch (Exception ex)
            {
                res.Error = true;
                res.Message = ex.Message;
                return res;
            }
        }
        public async Task<CogSqlResults> TokenAccessAsync(string token, bool add = true)
        {
            // Sends the token argument rather than AccessToken and carries the add flag in
            // AdminFlag; failures come back inside the result, as in GetVersionAsync.
            var res = new CogSqlResults();
            try
            {
                await Pfatcp.GetConnectionAsync(this.SqlIpAddress, this.SqlPort).ConfigureAwait(false);
                var ts = new CogPortalCall();
                ts.Token = token;
                ts.FCall = FunctionCallsEnum.TokenManagement;
                ts.AdminFlag = add;
                MemoryStream m = new() { Position = 0 };
                var ser = new CsonSerializer();
                ts.Serialize(ser, ref m);
                m.Flush();
                m.Position = 0;
                if (!(await Pfatcp.WritePacketAsync(m, true, true).ConfigureAwait(false)))
                {
                    res.Error = true;
                    res.Message = "Sending request failed.";
                    return res;
                }
                m = await Pfatcp.ReadPacketAsync().ConfigureAwait(false);
                res.DeSerialize(ser, ref m);
                return res;
            }
            catch (Exception ex)
            {
                res.Error = true;
                res.Message = ex.Message;
                return res;
            }
        }
        /// <summary>
        /// Builds a 28-character code from a 24-digit hex string: 16 digits of DateTime.ToBinary
        /// followed by 8 digits of the packed user and database value. Each of the 24 digits is
        /// emitted once in a fixed shuffled order, with two checksum digits at each end. Every '0'
        /// is swapped for a random letter, so the same inputs give different codes on each call.
        /// </summary>
        public static string MakeTokenCode(DateTime tokenDateAndTime, int userIndex, byte databaseId, bool loginaccess = false)
        {
            //  Randomize the bytes to make more rondum looking. Checksum check +
            //  stay within the 0-9 A-Z character set.
            Random rnd = new Random();
            // Only the low four bits of databaseId are kept. With loginaccess, Next(1, 15) adds a
            // random value from 1 to 14 (the upper bound is exclusive) in bits 4-7, so that nibble
            // is never zero.
            int dbandU = databaseId & 0xF;
            if (loginaccess) dbandU = dbandU + (rnd.Next(1, 15) << 4);
            // Puts dbandU above the low 16 bits of userIndex. For example, databaseId 3 and
            // userIndex 5 without the login flag give 0x30005, padded to 00030005; with a random
            // nibble of 7 they give 0x730005. dbandU is at most 0xEF, so the value never passes
            // 0xEFFFFF and its first two hex digits are always 0.
            int userDb = (dbandU << 16) + ((userIndex) & 0xFFFF);
            Int64 tokentotal = tokenDateAndTime.ToBinary();
            string rtn = string.Empty;
            // For a negative Int64, "X" prints the full 16-digit two's complement form, so the
            // padding only lengthens positive values; either way the date part is exactly 16
            // digits.
            string hexnumber = tokentotal.ToString("X");
            hexnumber = hexnumber.PadLeft(16, '0');
            string hexnumb = userDb.ToString("X");
            hexnumb = hexnumb.PadLeft(8, '0');
            // hexnumber is now exactly 24 characters, indexes 0 to 23, and the sequence below uses
            // each index once.
            hexnumber = hexnumber + hexnumb;
            //  Hex total of all the caracters in the hexnumber calculation. (CheckSum)
            short chksum = 0;
            // Each character is '0'-'9' (48-57) or 'A'-'F' (65-70), so the sum lies between
            // 24*48=1152 (0x480) and 24*70=1680 (0x690). The short cannot overflow, and ck[0] is
            // always '0'.
            foreach (char ch in hexnumber)
            {
                chksum += Convert.ToInt16(ch);
            }
            string ck = chksum.ToString("X");
            ck = ck.PadLeft(4, '0');
            // Checksum digits 3 and 1 lead the code and digits 2 and 0 close it; because ck[0] is
            // always '0', the final character is always a random letter.
            rtn += MakeValidAccessChar(ck[3], rnd).ToString();
            rtn += MakeValidAccessChar(ck[1], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[15], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[1], rnd).ToString();
            // Indexes 16 and 17 are the two always-zero leading digits of the user value, so this
            // character and the one from hexnumber[17] are always random letters.
            rtn += MakeValidAccessChar(hexnumber[16], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[14], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[3], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[17], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[12], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[5], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[11], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[18], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[9], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[8], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[7], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[19], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[10], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[6], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[4], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[20], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[23], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[13], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[2], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[21], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[0], rnd).ToString();
            rtn += MakeValidAccessChar(hexnumber[22], rnd).ToString();
            rtn += MakeValidAccessChar(ck[2], rnd).ToString();
            rtn += MakeValidAccessChar(ck[0], rnd).ToString();
            return rtn;
        }
        private static char MakeValidAccessChar(char accesschar, Random rnd)
        {
            // Digits 1-9 and A-F pass through unchanged. '0' (48) becomes a random code from 71 to
            // 89, 'G' through 'Y', which lies outside the hex digit set. A drawn 'O' is returned
            // as 'S', so 'S' comes up with 2 chances in 19 and 'O' never appears.
            if (accesschar != 48) return accesschar;
            accesschar = (char)rnd.Next(71, 90);
            //  don't want a O to get confused with a 0 number
            if (accesschar == 79) return 'S';
            return accesschar;
        }
        /// <summary>
        /// Has an empty body, so disposing an instance does nothing to the Pfatcp connection.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
