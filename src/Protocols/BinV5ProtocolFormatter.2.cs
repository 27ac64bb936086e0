/*
 * Encodes and decodes packets in the Windows-1251 code page. A packet is byte 0x02, then the hex
 * window number, ';', the hex body length, ';', the packet type's integer value and a zero byte,
 * followed by the body. The body holds sections, each a 0x03-prefixed 'name columns' header ended
 * by zero, followed by zero-terminated values. When the caller allows it, bodies over 200 bytes
 * are GZip-compressed. Parsing keeps its state and the last header's fields in instance fields
 * between ParseFirstPacket calls, so one instance serves one input stream.
 */
using System;
using System.Data;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;

namespace Garrino.Efir.Communication.Protocols
{
	/// <summary>
	/// Бинарный формат передачи пакетов.
	/// </summary>
	public sealed class BinV5ProtocolFormatter : IProtocolFormatter
	{
		public enum PacketPart
		{
			Head = 0,
			Data = 1
		}

		private static readonly Encoding _enc = Encoding.GetEncoding(1251);
		private int _packetDataLen; // packet data length
		private uint _windowNumber;
		private EfirPacketType _packetType;
		/// <summary>
		/// Says which part ParseFirstPacket handles next; it is forced back to Head when the buffer
		/// asks for resynchronisation.
		/// </summary>
		private PacketPart _packetParsingPart;

		public const int MaxPacketHeaderLen = 30;

		const int UnzipBuffLenBytes = 64 * 1024;

		const byte PacketStartMarker = 0x2;
		const char PacketFieldsSeparator = ';';

		const byte SectionHeaderStartMarker = 0x3;
		const byte SpaceAsciiCode = 0x20;

		const int ZipThresholdBytes = 200;

		public void Close() {
		}

		private void ParsePacketBody(byte[] buff, int offs, IList<DataSection> parsedSections) {
			if (_packetType == EfirPacketType.Zipped) {
				var zipBuff = new byte[UnzipBuffLenBytes];
				int outputCount = 0;

				using (var unzipStream = new GZipStream(new MemoryStream(buff, offs, _packetDataLen), CompressionMode.Decompress)) {
					while (true) {
						// Reads into a buffer that grows by 64 KB each time it fills, so any
						// decompressed size fits; outputCount ends as the total decompressed
						// length.
						var decRead = unzipStream.Read(zipBuff, outputCount, zipBuff.Length - outputCount);

						Debug.Assert(decRead <= UnzipBuffLenBytes);

						outputCount += decRead;
						if (decRead == 0)
							break;

						if (zipBuff.Length - outputCount == 0)
							Array.Resize(ref zipBuff, zipBuff.Length + UnzipBuffLenBytes);
					}
				}

				ParseBody(zipBuff, 0, outputCount, parsedSections);
			} else {
				ParseBody(buff, offs, _packetDataLen, parsedSections);
			}

		}

		private bool ParsePacketHeader(byte[] buffer, int offs, int headerLen) {
			_packetDataLen = 0;
			_windowNumber = 0;
			_packetType = EfirPacketType.Unknown;

			if (buffer[offs] == PacketStartMarker) {
				// headerLen leaves out the terminator, but the read starts one byte after the
				// marker, so the terminating zero is included. Splitting on '\0' as well as ';'
				// strips it from the type field. For '1A;12C;…', the window is 26 and the body
				// length is 300.
				var extraction = _enc.GetString(buffer, offs + 1, headerLen);

				var extractionSplitted = extraction.Split(new[] { PacketFieldsSeparator, '\x00' });
				if (extractionSplitted.Length >= 3) {
					if (!uint.TryParse(extractionSplitted[0], NumberStyles.HexNumber, null, out _windowNumber)
					    || !int.TryParse(extractionSplitted[1], NumberStyles.HexNumber, null, out _packetDataLen))
						return false;
					if (_packetDataLen < 0) {
						_packetDataLen = 0;
						return false;
					}

					// Enum.TryParse accepts the numeric type value that CreatePacketHeader writes.
					return Enum.TryParse(extractionSplitted[2], out _packetType);
				}
			}
			return false;
		}

		public uint ParseFirstPacket(BinProtocolBuffer buff, IList<DataSection> parsedSections
		                             , out ClosingCause sessionClosingCause
		                             , out byte[] unrecognizedPart) {
			sessionClosingCause = ClosingCause.NotSpecified;
			unrecognizedPart = null;

			if (buff.IsSynchronizationRequested)
				_packetParsingPart = PacketPart.Head;

			int curOffs = 0;
			// Handles at most one packet with a body per call. Zero-length packets stay in Head
			// state, and the loop goes on to the next header.
			while (curOffs < buff.EmptyBufferIndex) {
				if (_packetParsingPart == PacketPart.Head) {
					var bufferEndIdx = buff.GetSeparatorIndex(curOffs);

					if (bufferEndIdx != -1) {
						var packetHeaderLen = bufferEndIdx - curOffs;

						// A header, terminator included, must fit in MaxPacketHeaderLen bytes.
						if (packetHeaderLen != 0 && packetHeaderLen + 1 <= MaxPacketHeaderLen
						    && ParsePacketHeader(buff.Buffer, curOffs, packetHeaderLen)) {
							buff.IsSynchronizationRequested = false;

							curOffs += packetHeaderLen + 1;

							// If the body is not complete yet, this returns before anything is
							// removed, so the header is parsed again on the next call.
							if (buff.EmptyBufferIndex - curOffs < _packetDataLen) {
								return _windowNumber;
							}

							if (_packetDataLen != 0)
								_packetParsingPart = PacketPart.Data;
						} else {
							sessionClosingCause = ClosingCause.BadCommandHeader;
							// Returns the rejected header bytes with their terminator. curOffs is
							// not advanced, so these bytes also stay in the buffer.
							unrecognizedPart = new byte[packetHeaderLen + 1];
							System.Buffer.BlockCopy(buff.Buffer, curOffs, unrecognizedPart, 0, packetHeaderLen + 1);
							break;
						}
					} else if (buff.EmptyBufferIndex - curOffs > MaxPacketHeaderLen) {
						sessionClosingCause = ClosingCause.IllegalCommandPacket;
						break;
					} else {
						break;
					}
				}

				if (_packetParsingPart == PacketPart.Data) {
					if (buff.EmptyBufferIndex - curOffs < PacketDataLen) {
						break;
					}

					ParsePacketBody(buff.Buffer, curOffs, parsedSections);

					curOffs += PacketDataLen;
					_packetParsingPart = PacketPart.Head;
					break;
				}
			}

			// Removes only the headers and bodies that were consumed.
			if (curOffs != 0)
				buff.RemoveBufferData(curOffs);

			return _windowNumber;
		}

		public int PacketDataLen {
			get { return _packetDataLen; }
		}

		public EfirPacketType PacketType {
			get { return _packetType; }
		}

		public System.Text.Encoding Encoding {
			get { return _enc; }
		}

		public string ObjectToString(object val) {
			if (val == null || val is System.DBNull)
				return string.Empty;

			// ChangeType formats with the current culture. For decimal, float and double any comma
			// becomes a dot, so 1,5 from a comma-decimal culture is sent as 1.5.
			string rv = (string)Convert.ChangeType(val, typeof(string));
			if (val is decimal || val is float || val is double) {
				if (rv != null)
					rv = rv.Replace(',', '.');
			}

			return rv;
		}

		byte[] IProtocolFormatter.FormatPacket(uint windowNumber, byte[] formattedSections, bool enableComress) {
			return FormatPacket(windowNumber, formattedSections, enableComress);
		}

		public static byte[] FormatPacket(uint windowNumber, byte[] formattedSections, bool enableComress) {
			return ZipAndAddHeader(windowNumber, formattedSections, enableComress);
		}

		private static byte[] ZipAndAddHeader(uint windowNumber, byte[] formattedSections, bool enableComress) {
			var asZip = false;

			// When compressed, the header's length field holds the compressed size and the type is
			// Zipped.
			if (enableComress && formattedSections.Length > ZipThresholdBytes) {
				asZip = true;

				var ms = new System.IO.MemoryStream(formattedSections.Length);
				// Disposing the GZip stream writes its trailer before ms.ToArray reads the result.
				using (var zipOut = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress)) {
					zipOut.Write(formattedSections, 0, formattedSections.Length);

					zipOut.Flush();
				}
				formattedSections = ms.ToArray();
			}


			var packetHeader = CreatePacketHeader(windowNumber, formattedSections.Length, asZip ? EfirPacketType.Zipped : EfirPacketType.Full);

			var packet = new byte[packetHeader.Length + formattedSections.Length];
			Buffer.BlockCopy(packetHeader, 0, packet, 0, packetHeader.Length);
			Buffer.BlockCopy(formattedSections, 0, packet, packetHeader.Length, formattedSections.Length);
			return packet;
		}

		byte[] IProtocolFormatter.FormatPacket(uint windowNumber, IList<IDataSectionResult> sections, bool enableComress) {
			return FormatPacket(windowNumber, sections, enableComress);
		}

		public static byte[] FormatPacket(uint windowNumber, IList<IDataSectionResult> sections, bool enableComress) {
			var packetBody = FormatPacketBodyFrom(sections);

			return ZipAndAddHeader(windowNumber, packetBody, enableComress);
		}

		static byte[] FormatPacketBodyFrom(IList<IDataSectionResult> sections) {
			int packetLength = 0;

			// The first pass sizes the packet exactly: header bytes, plus each value's encoded
			// length, plus one terminator, with only the terminator for null or empty values. The
			// second pass fills it.
			var headers = new byte[sections.Count][];
			for (int i = 0; i < sections.Count; i++) {
				// Sections must be DataSection instances, or the cast throws.
				var sect = (DataSection)sections[i];
				headers[i] = CreateSectionHeader(sect.Name, sect.ColumnsCount);
				packetLength += headers[i].Length;
				foreach (var data in sect.Values) {
					if (string.IsNullOrEmpty(data))
						++packetLength;
					else
						packetLength += _enc.GetByteCount(data) + 1;
				}
			}

			byte[] packet = new byte[packetLength];
			int curPos = 0;
			for (int i = 0; i < sections.Count; i++) {
				var rawHeader = headers[i];
				Buffer.BlockCopy(rawHeader, 0, packet, curPos, rawHeader.Length);

				curPos += rawHeader.Length;
				var sect = (DataSection)sections[i];

				foreach (var data in sect.Values) {
					if (!string.IsNullOrEmpty(data)) {
						int ofs = _enc.GetBytes(data, 0, data.Length, packet, curPos);

						curPos += ofs;
					}

					packet[curPos++] = 0x0;
				}
			}

			return packet;
		}

		private static byte[] CreateSectionHeader(string sectionName, int numberColumns) {
			// For section 'T' with 2 columns this gives bytes 0x03, 'T 2', 0x00.
			var sectionHeader = _enc.GetBytes(string.Format("{0}{1} {2}{3}", (char)SectionHeaderStartMarker, sectionName, numberColumns, '\x00'));

			return sectionHeader;
		}

		private static byte[] CreatePacketHeader(uint windowNumber, int packetBodyLen, EfirPacketType packetType) {
			var packetHeaderBytes = _enc.GetBytes(string.Format("{0}{1:X};{2:X};{3}{4}", (char)PacketStartMarker, windowNumber, packetBodyLen, (int)packetType, '\x00'));
			return packetHeaderBytes;
		}

		private void ParseBody(byte[] package, int offs, int packageLength, IList<DataSection> parsedSections) {
			DataSection section = null;
			for (int i = offs; i < offs + packageLength; i++) {
				// A header holds the name up to the first space and the column count up to the
				// zero. i jumps to the terminator, and the loop step then moves past it.
				if (package[i] == SectionHeaderStartMarker) { // 3
					int sectionTitleEndIdx = Array.IndexOf(package, (byte)0, i);
					if (sectionTitleEndIdx != -1) {
						int sep = Array.IndexOf(package, SpaceAsciiCode, i, sectionTitleEndIdx - i);
						if (sep != -1) {
							var sName = _enc.GetString(package, i + 1, sep - i - 1);
							var sCols = _enc.GetString(package, sep + 1, sectionTitleEndIdx - sep - 1);

							// The column count is taken from the header, since AddValue does not
							// change it.
							section = new DataSection(sName, _windowNumber) {
								ColumnsCount = int.Parse(sCols.Trim())
							};

							parsedSections.Add(section);
							i += sectionTitleEndIdx - i;
							continue;
						}
					}
				} else if (section != null) {
					// Bytes before the first section header are skipped, and a value with no
					// terminator is ignored.
					var dataStrEndIdx = Array.IndexOf(package, (byte)0, i);
					if (dataStrEndIdx != -1) {
						section.AddValue(_enc.GetString(package, i, dataStrEndIdx - i));
						i = dataStrEndIdx;
					}
				}
			}
		}
	}
}
