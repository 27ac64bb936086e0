/*
 * Manages a growable receive buffer whose filled part runs from index 0 up to EmptyBufferIndex.
 * Its protected members let a subclass write received bytes after that index, advance the index
 * with ShrinkBuffer and grow the array in fixed steps up to a maximum through RequestSpace.
 * Readers take zero-terminated items from the front with CutFirstItem or drop consumed bytes with
 * RemoveBufferData; both shift the remaining bytes down to index 0. Separate XOR masks with
 * per-byte rolling keys apply to incoming and outgoing data.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace Garrino.Efir.Communication.Protocols
{
	public class BinProtocolBuffer
	{
		private readonly int _bufferSizeBytes;
		private readonly int _bufferAdvanceThreshold;
		private readonly int _maxBufferSizeBytes;

		private byte[] _buffer;

		private string _buffername;
		private String _dumpFileName;

		private byte _readXorMask;
		private byte _writeXorMask;

		private bool _requestDataSynchronization;

		public const uint SysWindowNumberPopup = 0x00;
		public const uint SysWindowNumber = 0x01;

		protected BinProtocolBuffer(int buffSzieBytes, int buffAdvanceTh, int maxBuffSizeBytes, string buffername) {
			_bufferSizeBytes = buffSzieBytes;
			_bufferAdvanceThreshold = buffAdvanceTh;
			_maxBufferSizeBytes = maxBuffSizeBytes;
			_buffername = buffername;

			_buffer = new byte[_bufferSizeBytes];
		}

		public BinProtocolBuffer(byte[] data, String buffName) {
			_buffer = data;
			_bufferSizeBytes = data.Length;
			_bufferAdvanceThreshold = 10;
			// Treats the given data as fully filled, and the maximum leaves room for exactly one
			// growth step of data.Length bytes.
			_maxBufferSizeBytes = data.Length * 2 + 1;
			_buffername = buffName;
			EmptyBufferIndex = data.Length;
		}

		public Byte[] Buffer {
			get { return _buffer; }
		}

		public int EmptyBufferIndex { get; private set; }
		protected int EmptySpaceLeft {
			get { return _buffer.Length - (EmptyBufferIndex); }
		}

		protected void ShrinkBuffer(int bytesAddedCouint) {
			EmptyBufferIndex += bytesAddedCouint;
		}

		protected void XorReadBuffer(int len) {
			// Must run before ShrinkBuffer so it covers the bytes just received. The mask
			// increments per byte and wraps after 255, so the key sequence carries on across
			// calls.
			for (int i = EmptyBufferIndex; i < EmptyBufferIndex + len; i++)
				_buffer[i] ^= _readXorMask++;
		}

		protected void XorWriteBuffer(byte[] buffer) {
			// Changes the caller's array in place, using its own mask sequence apart from the read
			// side.
			for (int i = 0; i < buffer.Length; i++)
				buffer[i] ^= _writeXorMask++;
		}

		#region Парсинг входного потока данных

		public int GetSeparatorIndex(int startIdex) {
			return Array.IndexOf(_buffer, (byte)0x0, startIdex, EmptyBufferIndex - startIdex);
		}

		public void RemoveBufferData(int bytesCount) {
			if (bytesCount <= 0)
				return;

			int srcLength = EmptyBufferIndex - bytesCount;

			if (srcLength > 0) {
				System.Buffer.BlockCopy(_buffer, bytesCount, _buffer, 0, srcLength);
				EmptyBufferIndex = srcLength;
			} else {
				EmptyBufferIndex = 0;
			}
		}

		#endregion
		protected void RequestSpace() {
			// Grows when free space drops below Length / threshold: with 1000 bytes and threshold
			// 10, that is under 100 free. If growing would pass the maximum, all buffered data is
			// discarded instead and the parser is told to resynchronise on the next header.
			if (_buffer.Length - EmptyBufferIndex < (_buffer.Length / _bufferAdvanceThreshold)) {
				if (_buffer.Length + _bufferSizeBytes > _maxBufferSizeBytes) {
					_requestDataSynchronization = true;

					ReportBufferOverrun();
					ResetBuffer();
				} else {
					Array.Resize(ref _buffer, _buffer.Length + _bufferSizeBytes);

					ReportBufferIncreased(_buffer.Length);
				}
			}
		}

		protected virtual void ReportBufferOverrun() {
		}

		protected virtual string GetBufferName() {
			return _buffername;
		}

		protected virtual void ReportBufferIncreased(int length) {
		}

		public void ResetBuffer() {
			EmptyBufferIndex = 0;
		}


		protected static string GetExecutablePath(string fileName) {
			var executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
			var uri = new Uri(executingAssembly.CodeBase);
			var dir = Path.GetDirectoryName(uri.LocalPath);

			return Path.Combine(dir,  fileName);
		}

		protected string DumpFileName {
			set { _dumpFileName = value; }
		}

		protected string Buffername {
			get { return _buffername; }
			set { _buffername = value; }
		}

		public bool IsSynchronizationRequested {
			get { return _requestDataSynchronization; }
			set { _requestDataSynchronization = value; }
		}

		public byte[] CutFirstItem() {
			if (EmptyBufferIndex != 0) {
				// A missing terminator gives -1, which the overload turns into null without
				// touching the buffer.
				return CutFirstItem(GetSeparatorIndex());
			}

			return null;
		}

		public byte[] CutFirstItem(int length) {
			if (length < 0)
				return null;

			var resLength = length;
			var res = new byte[resLength];

			System.Buffer.BlockCopy(Buffer, 0, res, 0, resLength);

			if (resLength == Buffer.Length - 1) {
				EmptyBufferIndex = 0;
			} else {
				// Drops the item and its zero terminator. For 'ab\0cd' with EmptyBufferIndex 5,
				// the item is 'ab', the two bytes 'cd' move to the front, and EmptyBufferIndex
				// becomes 2.
				int srcLength = EmptyBufferIndex - resLength - 1;

				if (srcLength > 0) {
					System.Buffer.BlockCopy(Buffer, resLength + 1, Buffer, 0, srcLength);
					EmptyBufferIndex = srcLength;
				} else {
					EmptyBufferIndex = 0;
				}
			}

			return res;
		}

		private int GetSeparatorIndex() {
			return Array.IndexOf(Buffer, (byte)0, 0, EmptyBufferIndex);
		}
	}
}
