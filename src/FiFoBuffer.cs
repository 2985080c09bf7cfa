/*
 * Fixed-capacity ring buffer of bytes: writes go at m_write and reads come from m_read, and both
 * wrap to 0 on reaching m_size. m_count tracks how many bytes are held. Reading when empty or
 * writing when full throws.
 */
using System;

namespace BRAND
{
    public class FiFoBuffer
    {
        private byte[] m_buf;
        private int m_size;
        private int m_read;   /* nächtes zu lesende Byte */
        private int m_write;  /* nächste zu schreibende Byte */
        private int m_count;  /* Anzahl enthaltener Bytes */

        /// <summary>
        /// Leaves the buffer unallocated, so every read and write throws until FiFoFlush is called.
        /// </summary>
        public FiFoBuffer()
        {
        }
        public FiFoBuffer(int size)
        {
            FiFoFlush(size);
        }
        public void FiFoFlush(int size)
        {
            // An existing array is kept unless the new size needs a larger one.
            if (m_buf == null || m_buf.Length < size)
                m_buf = new byte[size];
            // Capacity becomes m_size, which can be smaller than an array kept from an earlier
            // flush, and any unread bytes are discarded.
            m_size = size;
            m_read = m_write = m_count = 0;
        }
        public byte FiFoRead()
        {
            if (m_buf == null)
                throw new Exception();
            if (m_count == 0)
                throw new Exception();
            if (m_read == m_size)
                m_read = 0;
            m_count--;
            return m_buf[m_read++];
        }
        public void FiFoWrite(byte x)
        {
            if (m_buf == null)
                throw new Exception();
            if (m_count >= m_size)
                throw new Exception();
            if (m_write == m_size)
                m_write = 0;
            m_buf[m_write++] = x;
            m_count++;
        }
        /// <summary>
        /// Checks room one byte at a time, so bytes written before the buffer fills stay in it.
        /// With capacity 4 and 3 bytes held, writing 2 stores one and then throws.
        /// </summary>
        public void FiFoWrite(byte[] x, int n)
        {
            if (m_buf == null)
                throw new Exception();
            for (int i = 0; i < n; i++)
            {
                if (m_count >= m_size)
                    throw new Exception();
                if (m_write == m_size)
                    m_write = 0;
                m_buf[m_write++] = x[i];
                m_count++;
            }
        }
        public int FiFoCount => m_count;
    }
}
