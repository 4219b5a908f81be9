using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SharedCode;
using static SharedCode.Helpers;
using SharedCode.MvvmModels;


// ReSharper disable once CheckNamespace
namespace MinoLin;

/// <summary>
/// Frames each packet as a 4-byte length, one PacketStatus byte, then the payload. After a close it
/// holds a new, unconnected TcpClient rather than a disposed one.
/// </summary>
public class CrossTcpip
{

    internal List<IPAddress>? RemoteAddresses;
    internal IPEndPoint? LocalEndPoint;
    internal IPEndPoint? RemoteEndPoint;
    internal TcpClient Tcpclient;

    /// <summary>
    /// Initializes a new instance of the <see cref="CrossTcpip"/> class.
    /// </summary>
    public CrossTcpip()
    {
        RemoteAddresses = default;
        LocalEndPoint = default;
        RemoteEndPoint = default;
        // NoDelay turns off Nagle batching, so the small length and status writes go out without
        // waiting for more data.
        Tcpclient = new() { NoDelay = true };
    }

    public void CloseConnection()
    {
        Tcpclient.Close();
        // A closed TcpClient cannot connect again, so a fresh one replaces it.
        Tcpclient = new() { NoDelay = true };
    }

    internal int ConnectTimeout = 30000;
    internal int Port = 45000;
    internal int ReceiveTimeout = 50000;
    internal int SendTimeout = 50000;

    public async Task GetConnectionAsync(string host, int port)
    {
        try
        {
            // RemoteEndPoint is set only after a successful connect. On this path the host and
            // port arguments are ignored, and the stored address is reused with the stored Port.
            if (RemoteEndPoint is not null)
            {
                if (!Tcpclient.Connected)
                {
                    // a client that lost its connection cannot connect again, so a new one takes its place
                    CloseConnection();
                    await Tcpclient.ConnectAsync(RemoteEndPoint.Address, Port).ConfigureAwait(false);
                }
                return;
            }
        }
        catch
        {
            // Any failure while reconnecting clears the endpoints and falls through to a full
            // resolve of host and port.
            LocalEndPoint = default;
            RemoteEndPoint = default;
        }
        Port = port;
        if (string.IsNullOrEmpty(host))
        {
            throw new AllariaConnectionException($"Specified host name not passed. {host}");
        }
        // This is false for an unparsable address or a failed DNS lookup, including one that
        // returns no addresses.
        if (!GetHostAddresses(host, out RemoteAddresses))
        {
            throw new AllariaConnectionException($"Specified host name not found. {host}");
        }
        try
        {
            // Only IPv4 addresses are tried, and port 0 is rejected.
            if (RemoteAddresses is not null && Port != 0)
            {
                await Tcpclient.ConnectAsync(
                    RemoteAddresses.Where(ipaddr => ipaddr.AddressFamily.Equals(AddressFamily.InterNetwork))
                        .ToArray(), Port).ConfigureAwait(false);
                LocalEndPoint = Tcpclient.Client.LocalEndPoint as IPEndPoint;
                RemoteEndPoint = Tcpclient.Client.RemoteEndPoint as IPEndPoint;
                    
                return;
            }
            throw new AllariaConnectionException("Specified port not valid.");
        }
        catch (TaskCanceledException)
        {
            // A cancelled connect is reported as a timeout; every other failure is wrapped with
            // its message and inner exception.
            throw new AllariaConnectionException("Connection Timed out.");
        }
        catch (Exception ex)
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
            throw new AllariaConnectionException(ex.Message, ex);
        }
    }
    

    /// <summary>
    /// Every failure closes the connection and returns an empty stream. A valid zero-length packet
    /// also comes back empty, so callers cannot tell the two apart by length.
    /// </summary>
    public async Task<MemoryStream> ReadPacketAsync()
    {
        try
        {
            if (!Tcpclient.Connected)
            {
                // When already disconnected it returns empty without closing anything.
                return new(0);
            }
            // read length and packet status
            byte[]? buffer = await ReadDataBlockAsync(5).ConfigureAwait(false);
            if (buffer.Length==0)
            {
                if (Tcpclient.Connected)
                {
                    CloseConnection();
                }
                return new(0);
            }
            // The length is read in host byte order, as WritePacketAsync writes it, so both ends
            // need the same endianness. For example, on little-endian the bytes 0A 00 00 00
            // followed by a status byte announce a 10-byte payload.
            int totalSize = BitConverter.ToInt32(buffer, 0);
            PacketStatus pstat = (PacketStatus)buffer[4];
            // we are done with initial size\compression enumerator
            Helpers.ByteDatabuf.ReturnBuffer(buffer);
            // An impossible length means the framing is lost, so the connection cannot be
            // resynchronised and is closed.
            if (totalSize < 0 || totalSize > Array.MaxLength)
            {
                if (Tcpclient.Connected)
                {
                    CloseConnection();
                }
                return new(0);
            }
            // read the actual packet size based on the byte count above
            byte[]? xferPacket = await ReadDataBlockAsync(totalSize).ConfigureAwait(false);
            // ReadDataBlockAsync returns an empty array on end of stream or error, which is how a
            // short read shows up here.
            if (xferPacket.Length < totalSize || (totalSize > 0 && xferPacket.Length == 0))
            {
                if (Tcpclient.Connected)
                {
                    CloseConnection();
                }
                return new(0);
            }
            // create a new stream for read packet
            MemoryStream xferStream = new (totalSize);
            // Only the first totalSize bytes are wrapped, so any extra length in the pooled buffer
            // is never read.
            await using (MemoryStream xferStreamInternal = new (xferPacket, 0, totalSize))
            {
                // Decryption runs before decompression, the reverse of the order in
                // WritePacketAsync.
                if (pstat.HasFlag(PacketStatus.Encrypted))
                {
                    // packet was encrypted so decrypt it
                    MemoryStream decrypt = Crypto.DecryptMemoryStream(xferStreamInternal);
                    // An empty result from decryption is treated as failure.
                    if (decrypt.Length==0)
                    {
                        if (Tcpclient.Connected)
                        {
                            CloseConnection();
                        }
                        Helpers.ByteDatabuf.ReturnBuffer(xferPacket);
                        return new(0);
                    }
                    decrypt.Position = 0;
                    await decrypt.CopyToAsync(xferStream).ConfigureAwait(false);
                    await decrypt.FlushAsync().ConfigureAwait(false);
                }
                else
                {
                    await xferStreamInternal.CopyToAsync(xferStream).ConfigureAwait(false);
                    await xferStreamInternal.FlushAsync().ConfigureAwait(false);
                }
                await xferStream.FlushAsync().ConfigureAwait(false);
                // The position is rewound so that inflation and callers read from the start.
                xferStream.Position = 0;
                // remove the reserve buffer from the packet data
                xferStream.ReleaseUnused();
                // we are done with xferPacket as we have a new xferstream
                Helpers.ByteDatabuf.ReturnBuffer(xferPacket);
            }
            // if the packet was compressed, decompress it
            if (!pstat.HasFlag(PacketStatus.Compressed))
            {
                return xferStream;
            }
            // Inflation may replace xferStream through ref; false means the payload could not be
            // inflated.
            if(Compression.InflateMemoryStream(ref xferStream))
            {
                return xferStream;
            }
            if (Tcpclient.Connected)
            {
                CloseConnection();
            }
            return new(0);

        }
        catch(Exception)
        {
            // close connection
            if (Tcpclient.Connected)
            {
                CloseConnection();
            }
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }
        return new(0);
    }

    /// <summary>
    /// Compresses and then encrypts, each step only when requested and successful. The matching
    /// status flags are set only for steps that succeeded. Returns true only once everything is
    /// written and flushed, and false when not connected or on any error, which also closes the
    /// connection.
    /// </summary>
    public async Task<bool> WritePacketAsync(MemoryStream packetData, bool compress, bool encrypt)
    {
        try
        {
            PacketStatus pStatus = PacketStatus.Raw;
            // DeflateMemoryStream mem stream if required and enabled
            if (compress)
            {
                // If deflating fails, the packet is sent uncompressed without the Compressed flag.
                if (Compression.DeflateMemoryStream(ref packetData))
                {
                    pStatus |= PacketStatus.Compressed;
                }
            }
            if (encrypt)
            {
                // encrypt mem stream
                MemoryStream tmpms = Crypto.EncryptMemoryStream(packetData);
                // check if encryption worked?
                if (tmpms.Length == 0)
                {
                    // encryption failed. send raw packet.
                    packetData.Position = 0;                    
                }
                else
                {
                    pStatus |= PacketStatus.Encrypted;
                    tmpms.Position = 0;
                    packetData.Position = 0;
                    tmpms.ReleaseUnused(); 
                    await tmpms.CopyToAsync(packetData).ConfigureAwait(false);
                    await tmpms.FlushAsync().ConfigureAwait(false);
                }
            }
            // remove the reserve buffer from the packet data
            packetData.ReleaseUnused();
            NetworkStream nstream = Tcpclient.GetStream();
            // write network packet
            if (Tcpclient.Connected)
            {
                // Send data to remote device:
                int packetLen = (int)packetData.Length;
                // The length is in host byte order. The same array is then reused for the status
                // byte, so the length must be written before pSize[0] is overwritten.
                byte[] pSize = BitConverter.GetBytes(packetLen);
                // setup a cancel token for network timeout
                using CancellationTokenSource cts = new();
                // One deadline covers the length, status and payload writes together.
                cts.CancelAfter(SendTimeout);
                // send packet size byte 1 - 4
                await nstream.WriteAsync(pSize, 0, pSize.Length, cts.Token).ConfigureAwait(false);
                // convert packetstatus enum to a byte 
                pSize[0] = (byte)pStatus;
                // send packet status byte 
                await nstream.WriteAsync(pSize, 0, 1, cts.Token).ConfigureAwait(false);
                // send packet to the other side
                await nstream.WriteAsync(packetData.ToArray(), 0, packetLen, cts.Token).ConfigureAwait(false);
                // send the network packet
                await nstream.FlushAsync(cts.Token).ConfigureAwait(false);
                return true;
            }
        }
        catch (Exception)
        {
            // close connection
            if (Tcpclient.Connected)
            {
                CloseConnection();
            }
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }
        return false;
    }
    
    /// <summary>
    /// Reads the data block.
    /// </summary>
    /// <param name="totalbytestoread"></param>
    /// <returns></returns>
    private async Task<byte[]> ReadDataBlockAsync(int totalbytestoread)
    {
        using CancellationTokenSource cts = new();
        try
        {
            // The caller owns the returned pooled buffer, uses only its first totalbytestoread
            // bytes, and must return it to ByteDatabuf. An empty array means the peer closed or an
            // error occurred.
            byte[] buffer = Helpers.ByteDatabuf.TakeBuffer(totalbytestoread);
            int bytesread = 0;
            NetworkStream nstream = Tcpclient.GetStream();
            // set a timeout to prevent lockup
            cts.CancelAfter(ReceiveTimeout);
            while (bytesread < totalbytestoread)
            {
                // sockets may not read the entire packet at once so we have to read it in chunks 
                // based on read max size. Which is what bytesread signifies
                int read = await nstream.ReadAsync(buffer, bytesread, totalbytestoread - bytesread, cts.Token).ConfigureAwait(false);
                // A zero-byte read means the peer closed the stream.
                if (read == 0)
                {
                    Helpers.ByteDatabuf.ReturnBuffer(buffer);
                    return [];
                }
                // track bytesread so we know where we are in the data stream
                bytesread += read;
            }
            // return packet read
            return buffer;
        }
        catch(Exception)
        {
            if (Tcpclient.Connected)
            {
                CloseConnection();
            }
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
            return [];
        }
        
    }
    
    /// <summary>
    /// Gets the addresses of the host.
    /// </summary>
    /// <param name="ipOrhost">The ip orhost.</param>
    /// <param name="addresses">The addresses of the host.</param>
    /// <returns></returns>
    private static bool GetHostAddresses(string ipOrhost, out List<IPAddress>? addresses)
    {
        // addresses is always assigned in the finally block, even on failure, where it may be
        // empty.
        List<IPAddress> iplist = [];
        try
        {
            // check if the string is an ipaddress vs host name
            if (IPAddress.TryParse(ipOrhost, out IPAddress? ip))
            {
                iplist.Add(ip);
            }
            else
            {
                // get the host name from the string
                IPHostEntry myiphostentry;
                // This lookup is synchronous and blocks the calling thread.
                myiphostentry = Dns.GetHostEntry(ipOrhost);
                if (myiphostentry.AddressList.Length>0)
                {
                    iplist.AddRange(myiphostentry.AddressList);
                }
                else
                {
                    // The catch below turns this into a false result.
                    throw new AllariaConnectionException($"There was an issue with connecting to the GALTEZA Portal.{Environment.NewLine}The issue is that the specified host name or ip address is invalid or cannot be found.");
                }
            }
            return true;
        }
        catch(Exception)
        {
            return false;
        }
        finally
        {
            addresses = iplist;
        }
    }
}
