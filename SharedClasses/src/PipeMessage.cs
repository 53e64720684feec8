using System;
using System.IO;
using System.Linq;
using System.Text;

/** Simple message body encoding for communication with install cert helper */
public class PipeMessage
{
    /** Message body types */
    public enum MessageType : byte
    {
        /** Requests to install certificates from payload (data: cert) */
        InstallCert = 1,

        Success = 100,
        Fail = 101,
    }

    /** Type of message: should be one of the above [MessageType] constants */
    public MessageType Type { get; set; }

    /** Message data content [may be null] */
    public byte[] Data { get; set; }

    /** Create empty message */
    public PipeMessage() { }

    /** Create message of a given [type]. Does not allow assigning message data */
    public PipeMessage(MessageType type)
    {
        this.Type = type;
    }

    /** Create message of a given [type] with [data] */
    public PipeMessage(MessageType type, byte[] data)
    {
        this.Type = type;
        this.Data = data;
    }

    /** Completes stream to get bytes of message body, assigning to this message.
     * Throws errors for any buffer read issues */
    public void ReadFromStream(System.IO.Pipes.PipeStream stream)
    {
        // Get 3-byte message header: [1 type][2 data length]
        var headerBytes = new byte[3];
        // The header is [type byte][ushort length in BitConverter byte order], matching Serialize.
        var readLength = stream.Read(headerBytes, 0, headerBytes.Length);
        if (readLength < headerBytes.Length)
        {
            throw new IOException($"Message header read came up short: {readLength}/{headerBytes.Length} bytes");
        }

        // The byte is not checked against the defined MessageType values.
        this.Type = (MessageType)(headerBytes[0]);
        var dataLength = BitConverter.ToUInt16(headerBytes, 1);
        // At most 65535 bytes. A zero length leaves Data as an empty array, not null.
        var bodyData = new byte[dataLength];
        readLength = 0;
        while (readLength < dataLength)
        {
            var read = stream.Read(bodyData, readLength, bodyData.Length - readLength);
            // Read returning 0 means the other end closed before the full body arrived.
            if (read <= 0)
            {
                throw new System.IO.IOException($"Connection closed while reading incoming message. Read {readLength}/{dataLength} bytes.");
            }
            readLength += read;
        }
        this.Data = bodyData;
    }

    /** Completes all message components to a byte array for sending over the pipe. Throws errors for any
     * issues serializing. */
    public byte[] Serialize()
    {
        var outMem = new MemoryStream();
        var writer = new BinaryWriter(outMem);
        writer.Write((byte)this.Type);

        // Null and empty Data both serialize as length 0 with no body.
        ushort dataLength = 0;
        if (this.Data != null)
        {
            if (this.Data.Length > ushort.MaxValue)
            {
                throw new IOException($"Message size cannot be greater than {ushort.MaxValue}");
            }
            else if (this.Data.Length > 0)
            {
                dataLength = (ushort)(this.Data.Length);
            }
        }

        // Example: a 300-byte body gives header bytes [type, 0x2C, 0x01] on a little-endian
        // machine.
        writer.Write(BitConverter.GetBytes(dataLength));

        if (dataLength > 0)
        {
            writer.Write(this.Data);
        }

        return outMem.ToArray();
    }

    /** Helper to get string version of [Data], assuming body is UTF8 string */
    public string GetStringData()
    {
        // Throws if Data is null.
        return System.Text.Encoding.UTF8.GetString(this.Data);
    }

    /** Helper to set [Data] from a string */
    public void SetStringData(string data)
    {
        this.Data = System.Text.Encoding.UTF8.GetBytes(data);
    }
}
