/*
 * Encodes and decodes protocol 5 packets whose text is Windows-1251. For output, FormatPacket
 * turns sections into body bytes with FormatPacketBodyFrom, gzips bodies over 200 bytes when
 * asked, and puts a header with window number, body length and type in front. For input,
 * ParseFirstPacket scans a BinProtocolBuffer, parses a header with ParsePacketHeader into the
 * instance fields _packetDataLen, _windowNumber and _packetType, and then hands the body to
 * ParsePacketBody and ParseBody, which read those fields. Consumed bytes are removed from the
 * buffer, and incomplete data is left there for the next call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Globalization;
using System.Data;

namespace Garrino.Efir.Communication.Protocols
{
    /// <summary>
    /// Protocol version 5 packet structure:
    /// Packet ::= <PacketHeader><PacketBody>
    /// PacketHeader ::= "<STX><windowNum>;<packet_len>;<packetType><NUL>"
    /// windowNum := hex_format
    /// packet_len := bytes count in the PacketBody in the hex_format
    /// packetType := {1 (raw)|2 (zipped)}
    /// PacketBody ::= <Section>{<Section>}
    /// Section ::= "<STS><SectionName> <ColumnsCount><NUL><DataValue>...<NUL><DataValue><NUL>"
    /// DataValue := string_in_1251_encoding
    /// </summary>
    public sealed class BinV5ProtocolFormatter : IProtocolFormatter
    {
        /// <summary>
        /// Which part of a packet ParseFirstPacket expects next; Data is set only once the whole
        /// body is already in the buffer.
        /// </summary>
        public enum PacketPart
        {
            Head,
            Data
        } // PacketPart

        /// <summary>
        /// Limit on header bytes including the NUL separator; a longer header, or more than this
        /// many pending bytes with no separator, ends the session.
        /// </summary>
        public const int MaxPacketHeaderLen = 30;

        /// <summary>
        /// The first decompression buffer is 64 KiB and doubles as it fills, up to
        /// MaxUnzippedLenBytes (1024 * 65536 = 64 MiB).
        /// </summary>
        private const int UnzipBuffLenBytes = 65536;
        private const int MaxUnzippedLenBytes = 1024 * UnzipBuffLenBytes;
        private const byte PacketStartMarker = 2; // STX
        private const char PacketFieldsSeparator = ';';
        private const byte SectionHeaderStartMarker = 3; // STS
        private const byte SpaceAsciiCode = 32; // space
        /// <summary>
        /// Bodies of 200 bytes or fewer go out raw even when compression is enabled; a 201 byte
        /// body is zipped.
        /// </summary>
        private const int ZipThresholdBytes = 200;

        private static readonly Encoding _enc = Encoding.GetEncoding(1251);

        /// <summary>
        /// Fields of the last parsed header; ParsePacketHeader resets them first, so after a failed
        /// parse they read 0, 0 and Unknown.
        /// </summary>
        private int _packetDataLen;
        private uint _windowNumber;
        private EfirPacketType _packetType;

        private PacketPart _packetParsingPart;

        /// <summary>
        /// Null and DBNull become an empty string; Convert.ChangeType uses the current culture, so
        /// the comma in decimal, float and double output is replaced by a dot, for example "1,5"
        /// becomes "1.5".
        /// </summary>
        public string ObjectToString(object val)
        {
            if (val == null || val is DBNull)
                return string.Empty;
			
			var result = (string)Convert.ChangeType(val, typeof(string));
			
			if(val is decimal || val is float || val is double)
			{
				if(result != null)
					result = result.Replace(',','.');
			}
			return result;
        } // ObjectToString()

        #region IProtocolFormatter implementation
        byte[] IProtocolFormatter.FormatPacket(uint windowNumber, byte[] formattedSections, bool enableComress)
        {
            return BinV5ProtocolFormatter.FormatPacket(windowNumber, formattedSections, enableComress);
        } // IProtocolFormatter.FormatPacket()
        
        /// <summary>
        /// packet ::= PacketHeader + [zipped + ]body
        /// </summary>
        public static byte[] FormatPacket(uint windowNumber, byte[] formattedSections, bool enableComress)
        {
            return ZipAndAddHeader(windowNumber, formattedSections, enableComress);
        } // FormatPacket()

        /// <summary>
        /// The length field of the header is the size after compression, so a receiver reads
        /// exactly that many bytes before unzipping.
        /// </summary>
        private static byte[] ZipAndAddHeader(uint windowNumber, byte[] formattedSections, bool enableComress)
        {
            var packetType = EfirPacketType.Raw;
            if (enableComress && formattedSections.Length > ZipThresholdBytes)
            {
                packetType = EfirPacketType.Zipped;
                var zipBuf = new MemoryStream(formattedSections.Length);
                using (var zipStream = new System.IO.Compression.GZipStream(zipBuf, System.IO.Compression.CompressionMode.Compress))
                {
                    zipStream.Write(formattedSections, 0, formattedSections.Length);
                    zipStream.Flush();
                } // using zipStream

                // Read only after the GZipStream is disposed, because disposal writes the last
                // compressed block and the gzip footer into zipBuf; ToArray still works on the
                // closed MemoryStream.
                formattedSections = zipBuf.ToArray();
            }

            var packetHeader = CreatePacketHeader(windowNumber, formattedSections.Length, packetType);

            var packet = new byte[packetHeader.Length + formattedSections.Length];
            Buffer.BlockCopy(packetHeader, 0, packet, 0, packetHeader.Length);
            Buffer.BlockCopy(formattedSections, 0, packet, packetHeader.Length, formattedSections.Length);

            return packet;
        } // ZipAndAddHeader()
        
        byte[] IProtocolFormatter.FormatPacket(uint windowNumber, IList<IDataSectionResult> sections, bool enableComress)
        {
            return BinV5ProtocolFormatter.FormatPacket(windowNumber, sections, enableComress);
        } // IProtocolFormatter.FormatPacket()
        
        public static byte[] FormatPacket(uint windowNumber, IList<IDataSectionResult> sections, bool enableComress)
        {
            var formattedSections = FormatPacketBodyFrom(sections);
            return ZipAndAddHeader(windowNumber, formattedSections, enableComress);
        } // FormatPacket()

        /// <summary>
        /// Works in two passes. The first sums the exact body size: header bytes, plus each value's
        /// 1251 byte count and one NUL, where a null or empty value costs only the NUL. The second
        /// copies everything into one array. For example, section "A" with 2 columns and values "x"
        /// and "" gives 5 + 2 + 1 = 8 bytes. Values is enumerated twice, so it must yield the same
        /// sequence both times.
        /// </summary>
        private static byte[] FormatPacketBodyFrom(IList<IDataSectionResult> sections)
        {
            var bodyLen = 0;
            var sectionHeaders = new byte[sections.Count][];
            for (int i = 0; i < sections.Count; ++i)
            {
                var sec = sections[i];
                sectionHeaders[i] = CreateSectionHeader(sec.Name, sec.ColumnsCount);
                bodyLen += sectionHeaders[i].Length;
                foreach (string dataValue in sec.Values)
                {
                    if (string.IsNullOrEmpty(dataValue))
                    {
                        ++bodyLen;
                        continue;
                    }
                    
                    bodyLen += _enc.GetByteCount(dataValue) + 1;
                }
            }
            
            var formattedBody = new byte[bodyLen];
            var offset = 0;
            for (int i = 0; i < sections.Count; ++i)
            {
                var sectionHeader = sectionHeaders[i];
                Buffer.BlockCopy(sectionHeader, 0, formattedBody, offset, sectionHeader.Length);
                offset += sectionHeader.Length;
                foreach (string dataValue in sections[i].Values)
                {
                    if (!string.IsNullOrEmpty(dataValue))
                    {
                        var len = _enc.GetBytes(dataValue, 0, dataValue.Length, formattedBody, offset);
                        offset += len;
                    }
                    // Every value ends with a NUL, so an empty value becomes a lone NUL and the
                    // positions of the later values are kept.
                    formattedBody[offset++] = 0;
                }
            }

            return formattedBody;
        } // FormatPacketBodyFrom()

        /// <summary>
        /// Produces STS, the name, a space, the column count in decimal and NUL; name "Q" with 3
        /// columns gives bytes 3, 'Q', ' ', '3', 0.
        /// </summary>
        private static byte[] CreateSectionHeader(string sectionName, int numberColumns)
        {
            return _enc.GetBytes(string.Format("{0}{1} {2}{3}",
                (char)SectionHeaderStartMarker, sectionName, numberColumns, (char)0));
        } // CreateSectionHeader()

        /// <summary>
        /// Window and length are written in hex and the type as a decimal number; window 26, body
        /// 300 bytes, zipped gives STX "1A;12C;2" NUL.
        /// </summary>
        private static byte[] CreatePacketHeader(uint windowNumber, int packetBodyLen, EfirPacketType packetType)
        {
            return 
            _enc.GetBytes(
                string.Format("{0}{1:X}{2}{3:X}{2}{4}{5}",
                    (char)PacketStartMarker, windowNumber, PacketFieldsSeparator, packetBodyLen, (int)packetType, (char)0)
                    );
        } // CreatePacketHeader()

        public void Close() { }
        #endregion // IProtocolFormatter implementation

        /// <summary>
        /// parse body of the packet
        /// </summary>
        /// <param name="buff">buffer</param>
        /// <param name="offs">offset into the buffer</param>
        /// <param name="parsedSections">new sections from the packet</param>
        /// <returns>false when the zipped body unpacks to MaxUnzippedLenBytes or more</returns>
        private bool ParsePacketBody(byte[] buff, int offs, IList<DataSection> parsedSections)
        {
            if (_packetType == EfirPacketType.Zipped)
            {
                byte[] package = new byte[UnzipBuffLenBytes];
                int unzippedLen = 0;

                using (GZipStream decompressedStream = new GZipStream(new MemoryStream(buff, offs, _packetDataLen), CompressionMode.Decompress))
                {
                    int bytes;
                    while ((bytes = decompressedStream.Read(package, unzippedLen, package.Length - unzippedLen)) > 0)
                    {
                        unzippedLen += bytes;
                        // When no room is left the buffer must grow before the next Read, since a
                        // read of zero bytes returns 0 and would end the loop early.
                        if (package.Length - unzippedLen == 0)
                        {
                            if (package.Length >= MaxUnzippedLenBytes)
                                return false;
                            Array.Resize<byte>(ref package, package.Length * 2);
                        }
                    }
                } // using decompressedStream

                ParseBody(package, 0, unzippedLen, parsedSections);
            }
            else
                ParseBody(buff, offs, _packetDataLen, parsedSections);
            return true;
        } // ParsePacketBody()

        /// <summary>
        /// headerLen counts from the STX up to but excluding the NUL separator, so the decoded text
        /// is the fields alone, such as "1A;12C;2", split on ';' and NUL.
        /// </summary>
        private bool ParsePacketHeader(Byte[] buffer, int offs, int headerLen)
        {
            _packetDataLen = 0;
            _windowNumber = 0;
            _packetType = EfirPacketType.Unknown;

            // looking for begining marker
            if (buffer[offs] == PacketStartMarker)
            {   // skip PacketStartMarker and parse packet header
                var header = _enc.GetString(buffer, offs + 1, headerLen - 1).Split(new[] { PacketFieldsSeparator, (char)0 });
                if (header.Length >= 3)
                {
                    if (!UInt32.TryParse(header[0], NumberStyles.HexNumber, null, out _windowNumber)
                        || !Int32.TryParse(header[1], NumberStyles.HexNumber, null, out _packetDataLen))
                        return false;
                    // Hex parsing into Int32 can give a negative value, for example "FFFFFFFF"
                    // gives -1, which is rejected as a body length.
                    if (_packetDataLen < 0)
                    {
                        _packetDataLen = 0;
                        return false;
                    }

                    // Enum.TryParse accepts the numeric text written by CreatePacketHeader, so "2"
                    // gives Zipped.
                    return Enum.TryParse(header[2], out _packetType);
                }
            }

            return false;
        } // ParsePacketHeader()
        
        /// <summary>
        /// Parse the first packet (<Section>{<Section>}) in the buffer
        /// </summary>
        /// <param name="buff">source buffer</param>
        /// <param name="parsedSections">replaced top level sections from the input buffer</param>
        /// <param name="sessionClosingCause">session closing cause</param>
        /// <param name="unrecognizedPart">unparsed data in the buffer</param>
        /// <returns>new window</returns>
        public UInt32 ParseFirstPacket(BinProtocolBuffer buff, IList<DataSection> parsedSections,
            out ClosingCause sessionClosingCause, out byte[] unrecognizedPart)
        {
            sessionClosingCause = ClosingCause.NotSpecified;
            unrecognizedPart = null;

            // A synchronization request drops any expected body and makes the scan start from a
            // header.
            if (buff.IsSynchronizationRequested)
                this._packetParsingPart = PacketPart.Head;
            
            var emptyIndexLast = 0;
            while (emptyIndexLast < buff.EmptyBufferIndex)
            {
                if (_packetParsingPart == PacketPart.Head)
                {
                    var separatorIndex = buff.GetSeparatorIndex(emptyIndexLast);
                    if (separatorIndex != -1)
                    {
                        var headerLen = separatorIndex - emptyIndexLast;
                        // packet header should be smaller than 30
                        if (headerLen != 0 && headerLen + 1 <= MaxPacketHeaderLen
                            && ParsePacketHeader(buff.Buffer, emptyIndexLast, headerLen))
                        {
                            buff.IsSynchronizationRequested = false; // reset code after good parsing
                            emptyIndexLast += headerLen + 1; // + '\0'
                            if (buff.EmptyBufferIndex - emptyIndexLast < _packetDataLen)
                                return _windowNumber; // we get not enough data
                            
                            // An empty body leaves the state at Head, so the loop goes straight on
                            // to the next header.
                            if (_packetDataLen != 0)
                                _packetParsingPart = PacketPart.Data;
                            
                            continue;
                        }
                        // wrong packet header
                        sessionClosingCause = ClosingCause.BadCommandHeader;
                        unrecognizedPart = new byte[headerLen + 1];
                        Buffer.BlockCopy(buff.Buffer, emptyIndexLast, unrecognizedPart, 0, headerLen + 1);
                    }
                    else if (buff.EmptyBufferIndex - emptyIndexLast > MaxPacketHeaderLen)
                        // input to much data for the end
                        sessionClosingCause = ClosingCause.IllegalCommandPacket;
                    
                    break;
                }
                
                if (_packetParsingPart == PacketPart.Data)
                {
                    var packetDataLen = PacketDataLen;
                    if (buff.EmptyBufferIndex - emptyIndexLast < packetDataLen)
                        break; // we get not enough data

                    if (!ParsePacketBody(buff.Buffer, emptyIndexLast, parsedSections))
                        sessionClosingCause = ClosingCause.IllegalCommandPacket;
                    // The body is consumed even when unzipping failed, so the oversized packet is
                    // not parsed again.
                    emptyIndexLast += packetDataLen;
                    _packetParsingPart = PacketPart.Head;
                    break;
                }
            } // while

            // Only the bytes actually consumed are removed; partial data stays for the next call.
            if (emptyIndexLast != 0)
                buff.RemoveBufferData(emptyIndexLast);

            return _windowNumber;
        } // ParseFirstPacket()

        public int PacketDataLen
        {
            get { return _packetDataLen; }
        } // PacketDataLen

        public EfirPacketType PacketType
        {
            get { return _packetType; }
        } // PacketType

        /// <summary>
        /// One static Windows-1251 instance shared by every formatter.
        /// </summary>
        public Encoding Encoding
        {
            get { return _enc; }
        } // Encoding

        /// <summary>
        /// section <STS><SectionName><space><ColumnsCount><NUL><DataValue><NUL>...<NUL>
        /// </summary>
        /// <param name="package">Parsed packet</param>
        /// <param name="parsedSections">new sections from the packet</param>
        private void ParseBody(byte[] package, int offs, int packageLength, IList<DataSection> parsedSections)
        {
            DataSection ds = null;
            for (int i = offs; i < offs + packageLength; ++i)
            {
                if (package[i] == SectionHeaderStartMarker)
                {
                    int eofData = Array.IndexOf<byte>(package, 0, i);
                    if (eofData != -1)
                    {
                        int sepColumnsCount = Array.IndexOf<byte>(package, SpaceAsciiCode, i, eofData - i);
                        if (sepColumnsCount != -1)
                        {
                            ds = new DataSection(_enc.GetString(package, i + 1, sepColumnsCount - i - 1), _windowNumber, null);
                            ds.ColumnsCount = Int32.Parse(_enc.GetString(package, sepColumnsCount + 1, eofData - sepColumnsCount - 1).Trim());
                            parsedSections.Add(ds);
                            // Leaves i on the header's NUL; the loop increment then moves to the
                            // first value. For "Q 3" the name is the single byte after STS.
                            i += eofData - i;
                        }
                    }
                    continue;
                }
                else if (ds != null)
                {
                    int eofData = Array.IndexOf<byte>(package, 0, i);
                    if (eofData != -1)
                    {
                        ds.AddValue(_enc.GetString(package, i, eofData - i));
                        i = eofData;
                    }
                }
            } // for
        } // ParseBody()
    } // BinV5ProtocolFormatter
}
