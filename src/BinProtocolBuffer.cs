/*
 * Manages a growable byte buffer whose bytes from 0 up to EmptyBufferIndex hold received data, and
 * splits that data into items ended by a 0 byte. Subclasses write new bytes at EmptyBufferIndex,
 * unmask them with XorReadBuffer, then advance the index with ShrinkBuffer. CutFirstItem and
 * RemoveBufferData take data off the front and shift the rest down. RequestSpace grows the array
 * by a fixed step when free space runs low; past the size limit it discards everything and raises
 * IsSynchronizationRequested.
 */
using System;
using System.IO;
using System.Reflection;

namespace Garrino.Efir.Communication
{
    /// <summary>
    /// Класс управляют бинарным буфером и способами его обработки
    /// </summary>
    public class BinProtocolBuffer
    {
        public const uint SysWindowNumberPopup	= 0;
        public const uint SysWindowNumber		= 1;

        protected int EmptySpaceLeft { get { return _buffer.Length - EmptyBufferIndex; } }
        private readonly int _bufferSizeBytes;
        private readonly int _bufferAdvanceThreshold;
        private readonly int _maxBufferSizeBytes;
        private byte[] _buffer;

        private string _buffername;
        private string _dumpFileName;
        private byte _readXorMask;
        private byte _writeXorMask;

        private bool _requestDataSynchronization;

        protected BinProtocolBuffer(int buffSzieBytes, int buffAdvanceTh, int maxBuffSizeBytes, string buffername)
        {
            _bufferSizeBytes            = buffSzieBytes;
            _bufferAdvanceThreshold     = buffAdvanceTh;
            _maxBufferSizeBytes         = maxBuffSizeBytes;
            _buffername = buffername;

            _buffer = new byte[_bufferSizeBytes];
        }

        public BinProtocolBuffer(byte[] data, string buffName)
        {
            _buffer = data;
            _bufferSizeBytes = data.Length;
            _bufferAdvanceThreshold = 10;
            // The whole array counts as filled. A 100-byte array gets a limit of 201, so it can
            // grow once to 200, while a second step to 300 would pass the limit.
            _maxBufferSizeBytes = data.Length * 2 + 1;
            _buffername = buffName;
            EmptyBufferIndex = data.Length;
        }

        public byte[] Buffer{ get{ return _buffer; } }
         
        public int EmptyBufferIndex { get; private set; }

        protected void ShrinkBuffer(int bytesAddedCouint)
        {
            EmptyBufferIndex += bytesAddedCouint;
        }

        protected void XorReadBuffer(int len)
        {
            // Unmasks len new bytes that start at the fill index, so it must run before
            // ShrinkBuffer advances that index. The mask byte rises by one per byte, wraps after
            // 255 and carries over between calls, so the stream must be fed in order.
            for (var i = EmptyBufferIndex; i < EmptyBufferIndex + len; i++)
                _buffer[i] ^= _readXorMask++;
        }

        protected void XorWriteBuffer(byte[] buffer)
        {
            // Masks outgoing bytes in place with a separate running mask, which also continues
            // from call to call.
            for (var i = 0; i < buffer.Length; i++)
                buffer[i] ^= _writeXorMask++;
        }

        public int GetSeparatorIndex(int startIdex)
        {
            // Returns -1 when no 0 byte lies between startIdex and the fill index.
            return Array.IndexOf(_buffer, (byte) 0, startIdex, EmptyBufferIndex - startIdex);
        }

        public void RemoveBufferData(int bytesCount)
        {
            if (bytesCount <= 0) return;

            // Drops the first bytesCount bytes and moves the rest to the front; removing as many
            // bytes as are held, or more, just empties the buffer.
            var remaining = EmptyBufferIndex - bytesCount;
            if (remaining > 0)
            {
                System.Buffer.BlockCopy(_buffer, bytesCount, _buffer, 0, remaining);
                EmptyBufferIndex = remaining;
            }
            else
            {
                EmptyBufferIndex = 0;
            }
        }

        protected void RequestSpace()
        {
            // Grows when free space falls below one threshold-th of the array. With 1000 bytes and
            // a threshold of 10, free space under 100 adds another step of the initial size,
            // unless that step would pass the maximum.
            if (_buffer.Length - EmptyBufferIndex < _buffer.Length/_bufferAdvanceThreshold)
            {
                if ( _buffer.Length + _bufferSizeBytes > _maxBufferSizeBytes )
                {
                    // Set before ReportBufferOverrun runs, so an override already sees it as true.
                    _requestDataSynchronization = true;
                    ReportBufferOverrun();
                    ResetBuffer();  // теряем данные!
                }
                else
                {
                    Array.Resize(ref _buffer, _buffer.Length + _bufferSizeBytes);
                    ReportBufferIncreased(_buffer.Length);
                }
            }
            
        }

        protected virtual void ReportBufferOverrun()    {}
        protected virtual string GetBufferName()        { return _buffername;  }
        protected virtual void ReportBufferIncreased(int length){}

        public void ResetBuffer()
        {
            EmptyBufferIndex = 0;
        }

        #region утилита поиска файлов

        protected static string GetExecutablePath(string fileName)
        {
            var asm = new Uri(Assembly.GetExecutingAssembly().CodeBase);
            return Path.Combine(Path.GetDirectoryName(asm.LocalPath), fileName);
        }

        #endregion

        protected string DumpFileName
        {
            set { _dumpFileName = value; }
        }

        protected string Buffername
        {
            get { return _buffername; }
            set { _buffername = value; }
        }

        /// <summary>
        /// Флаг, указывающий продавцу, что буфер был сброшен и нужно запросить у сервера
        /// полную информацию о содержимом окон.
        /// </summary>
        public bool IsSynchronizationRequested
        {
            get { return _requestDataSynchronization; }
            set { _requestDataSynchronization = value; }
        }

        public byte[] CutFirstItem()
        {
            if (EmptyBufferIndex == 0) return null;

            // Returns null both when the buffer is empty and when no terminator has arrived yet,
            // and leaves a partial item in place.
            var len = GetSeparatorIndex();
            return CutFirstItem(len);
        }

        public byte[] CutFirstItem(int length)
        {
            // Copies the length bytes that come before the terminator and moves whatever follows
            // the terminator to the front. For example, a fill index of 5 over 'A','B',0,'C','D'
            // with length 2 returns AB, keeps CD and sets the fill index to 2.
            if (length < 0) return null;

            var bytes = new byte[length];
            System.Buffer.BlockCopy(Buffer, 0, bytes, 0, length);
            if (length == Buffer.Length - 1)
            {
                EmptyBufferIndex = 0;
            }
            else
            {
                var remaining = EmptyBufferIndex - length - 1;
                if (remaining > 0)
                {
                    System.Buffer.BlockCopy(Buffer, length + 1, Buffer, 0, remaining);
                    EmptyBufferIndex = remaining;
                }
                else
                {
                    EmptyBufferIndex = 0;
                }
            }
            return bytes;
        }


        /// <summary>индекс ближайшего терминатора 0x00</summary>
        private int GetSeparatorIndex()
        {
            return Array.IndexOf(Buffer, (byte)0, 0, EmptyBufferIndex);
        }
    }
}
