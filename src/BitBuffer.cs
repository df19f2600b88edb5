/*
 * Collects single bits in the order they are added and packs them into bytes. Bits come in one at
 * a time or are read out of bytes, either from the least significant bit upward (Little) or from
 * the most significant bit downward (Big). ToByteArray puts the first added bit in the low bit of
 * the first byte, and zero bits pad the last byte.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CardEncoding
{
	public class BitBuffer
	{
		public enum Endianness
		{
			Little,
			Big
		}

		private List<bool> _buffer;

		public BitBuffer()
		{
			_buffer = new List<bool>();
		}

		public void AddBit(bool bit)
		{
			_buffer.Add(bit);
		}

		/// <summary>
		/// Appends all eight bits of the byte in the chosen bit order.
		/// </summary>
		public void AddBits(byte @byte, Endianness endianness = Endianness.Little)
		{
			AddBits(@byte, 0, 8, endianness);
		}

		public void AddBits(byte @byte, int bitOffset, int numberOfBits, Endianness endianness = Endianness.Little)
		{
			if (numberOfBits < 0 || bitOffset + numberOfBits > 8)
			{
				throw new ArgumentOutOfRangeException(nameof(numberOfBits));
			}

			for (int i = bitOffset; i < bitOffset + numberOfBits; ++i)
			{
				AddBit(GetBit(@byte, i, endianness));
			}
		}

		public void AddBits(IEnumerable<byte> bytes, Endianness endianness = Endianness.Little)
		{
			byte[] byteArray = bytes.ToArray();
			AddBits(byteArray, 0, byteArray.Length * 8, endianness);
		}

		public void AddBits(IEnumerable<byte> bytes, int bitOffset, int numberOfBits, Endianness endianness = Endianness.Little)
		{
			byte[] byteArray = bytes.ToArray();
			AddBits(byteArray, bitOffset, numberOfBits, endianness);
		}

		public void AddBits(byte[] bytes, int bitOffset, int numberOfBits, Endianness endianness = Endianness.Little)
		{
			// Bit index i selects byte i / 8 and bit i % 8 within it, so i = 10 reads position 2
			// of bytes[1].
			if (numberOfBits < 0 || bitOffset + numberOfBits > bytes.Length * 8)
			{
				throw new ArgumentOutOfRangeException(nameof(numberOfBits));
			}

			for (int i = bitOffset; i < bitOffset + numberOfBits; ++i)
			{
				AddBit(GetBit(bytes[i / 8], i % 8, endianness));
			}
		}

		public byte[] ToByteArray()
		{
			BitArray bitArray = new BitArray(_buffer.ToArray());
			// Rounds up to whole bytes, so 10 bits give 2 bytes, and the unused high bits of the
			// last byte stay zero.
			byte[] buffer = new byte[(bitArray.Length + 7) / 8];
			bitArray.CopyTo(buffer, 0);
			return buffer;
		}

		private bool GetBit(byte @byte, int position, Endianness endianness)
		{
			switch (endianness)
			{
				case Endianness.Little:
					return (@byte >> position & 1) == 1;

				default:
					// Big reads from the top, so position 0 is bit 7: for 0x80 it gives true,
					// while Little gives false.
					return (@byte >> (7 - position) & 1) == 1;
			}
		}
	}
}
