/*
 * Serves an in-memory byte array as a Source, with a read cursor that Seek moves and Read
 * advances. The array, content type and optional SourceInfo are fixed at construction. A null
 * array is rejected up front, so the other members can index the array without checking it.
 * Dispose and the finalizer only drop the array reference.
 */
using System;

namespace NorvaVio.Server.Sources
{
    public class BinarySource : Source
    {
        byte[] data;
        int curPos;
        ContentType type;
        SourceInfo sourceInfo;

        public BinarySource(byte[] data, ContentType contentType)
        {
            if (data == null)
                throw new Exception("Passed data must not be null");
            this.data = data;
            this.type = contentType;
        }
        public BinarySource(byte[] data, ContentType contentType, SourceInfo info)
        {
            if (data == null)
                throw new Exception("Passed data must not be null");
            this.data = data;
            this.type = contentType;
            this.sourceInfo = info;
        }
        ~BinarySource()
        {
            Dispose();
        }
        public void Dispose()
        {
            data = null;
        }
        public override int GetLength()
        {
            return data.Length;
        }
        public override int Seek(int offset, System.IO.SeekOrigin origin)
        {
            // An origin outside the three cases leaves the position unchanged; for example, with
            // 10 bytes, End with offset -4 gives 6.
            int newPos = curPos;
            switch (origin)
            {
                case System.IO.SeekOrigin.Begin: newPos = offset; break;
                case System.IO.SeekOrigin.Current: newPos = curPos + offset; break;
                case System.IO.SeekOrigin.End: newPos = data.Length + offset; break;
            }
            if (newPos < 0) // Handle negative values (Must not be negative, throws exception otherwise)
                throw new Exception("Position must not be below zero");
            // A position equal to the length is allowed and means end of data, so the next Read
            // returns 0.
            if (newPos > data.Length)
                throw new Exception("Position is not within given data's range");

            this.curPos = newPos;
            return this.curPos;
        }

        public override int Read(ref byte[] buffer, int offset, int count)
        {
            if (offset < 0)
                throw new Exception("Offset must not be below zero");
            if (count < 0)
                throw new Exception("Count must not be below zero");

            // The copy is capped at the bytes left; for example, with 10 bytes, position 7 and
            // count 5, three bytes are copied and the position ends at 10.
            int readCount = Math.Min(count, data.Length - curPos);

            // The buffer only has to fit the bytes actually copied, not the full requested count.
            if (offset + readCount > buffer.Length)
                throw new Exception("Buffer is not large enough to carry the requested bytes");

            for (int i = 0; i < readCount; i++)
            {
                buffer[offset + i] = data[curPos];
                curPos++;
            }
            return readCount;
        }

        public override ContentType GetContentType()
        {
            return type;
        }

        public override SourceInfo GetInformation()
        {
            // Without stored info, a fresh default SourceInfo is returned on each call rather than
            // null.
            if (sourceInfo != null)
                return sourceInfo;

            return new SourceInfo();
        }
    }
}
