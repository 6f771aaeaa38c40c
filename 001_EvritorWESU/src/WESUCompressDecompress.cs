/*
 * Converts text to gzip bytes prefixed with the uncompressed length, and back again. It also holds
 * the hex and Base64 helpers that the encryption classes use for keys and ciphertext.
 * CompressStringToBytes and DecompressStringFromBytes form a pair through that four-byte header.
 */
namespace Evritor.WESU;

using System;
using System.IO;
using System.IO.Compression;
using System.Text;

//  A class which handles gzip compress/decompress, binary to hexstring and base64 conversion matters.

internal class WESUCompressDecompress
{
    public byte[] CompressStringToBytes(string text)
    {
        byte[] inputBytes = Encoding.UTF8.GetBytes(text);
        using var outStream = new MemoryStream();
        // leaveOpen is true, so disposing the gzip stream flushes its final block while leaving
        // outStream readable. Reading before this disposal would miss the trailer.
        using (var tinyStream = new GZipStream(outStream, CompressionMode.Compress, true))
        { tinyStream.Write(inputBytes, 0, inputBytes.Length); }

        outStream.Position = 0;
        var outBytes = new byte[outStream.Length];
        outStream.Read(outBytes, 0, outBytes.Length);

        byte[] outBytesWithHeader = new byte[outBytes.Length + 4];
        Buffer.BlockCopy(outBytes, 0, outBytesWithHeader, 4, outBytes.Length);
        // The header is the UTF-8 byte count in machine byte order. For example, "héllo" is 6
        // bytes, giving 06 00 00 00 on a little-endian host.
        Buffer.BlockCopy(BitConverter.GetBytes(inputBytes.Length), 0, outBytesWithHeader, 0, 4);
        return outBytesWithHeader;
    }

    public string DecompressStringFromBytes(byte[] compressedTextAsBytes)
    {
        using (var inStream = new MemoryStream())
        {
            int byteLengthOfDecompressedMessage = BitConverter.ToInt32(compressedTextAsBytes, 0);
            if (byteLengthOfDecompressedMessage < 0) { throw new InvalidDataException("Invalid decompressed length in message header."); }
            inStream.Write(compressedTextAsBytes, 4, compressedTextAsBytes.Length - 4);
            inStream.Position = 0;
            using var outStream = new MemoryStream();
            using (var bigStream = new GZipStream(inStream, CompressionMode.Decompress))
            {
                var buffer = new byte[4096];
                long totalRead = 0;
                // The header caps the output: reading stops at that many bytes, or earlier if the
                // gzip data runs out. A short stream therefore yields truncated text rather than
                // an error.
                while (totalRead < byteLengthOfDecompressedMessage)
                {
                    int toRead = (int)Math.Min(buffer.Length, byteLengthOfDecompressedMessage - totalRead);
                    int read = bigStream.Read(buffer, 0, toRead);
                    if (read == 0) { break; }
                    outStream.Write(buffer, 0, read);
                    totalRead += read;
                }
            }
            // GetBuffer may be longer than the written data, so Length bounds the decode.
            return Encoding.UTF8.GetString(outStream.GetBuffer(), 0, (int)outStream.Length);
        }
    }

    public string ConvertKeyBytesToHexString(byte[] Key) { return BitConverter.ToString(Key).Replace("-", ""); }
    public static string ConvertKeyASCIIBytesToString(byte[] Key) { return Encoding.ASCII.GetString(Key); }
    public byte[] ConvertHexStringToBytes(string sKey) { return Convert.FromHexString(sKey); }
    public static string ConvertBinaryToBase64String(byte[] bData) { return Convert.ToBase64String(bData); }
    public byte[] ConvertBase64StringtoBinary(string sData) { return Convert.FromBase64String(sData); }
}
