using System;

namespace MinoLin
{
    /// <summary>
    /// Represents the status of a List of Packets.
    /// These flags are assigned to the packets that 
    /// are stored in a List<PedigreePacket>
    /// The ResponsePackets parameter of the PedigreeSqlResponseObject
    /// has a Status property of type PacketStatus.
    /// The Status reflects the status applied to 
    /// of the List<PedigreePacket> which makes up
    /// the serialized CogSqlResponse.
    /// Can be Raw, Compressed, Encrypted, or a combination of
    /// Packet.Compressed | Packet.Encrypted.
    /// </summary>
    [Flags]
    public enum PacketStatus : byte
    {
        /// <summary>
        /// All packets in the responsePackets list are in their raw state.
        /// They have not been compressed or encrypted.
        /// </summary>
        Raw = 0,

        /// <summary>
        /// All packets in the responsePackets list are compressed.
        /// </summary>
        Compressed = (1 << 0), // Bit 0

        /// <summary>
        /// All packets in the responsePackets list are encrypted.
        /// </summary>
        Encrypted = (1 << 1) 
    }
}
