/*
 * A fixed-size byte buffer read and written at a moving position, BytePeek, in the layout that
 * the GameMaker client's buffers use: little-endian numbers, f32 as an IEEE single, and one byte
 * per character. Nothing is padded. SendTcp frames the written bytes with GameMaker's 12-byte
 * packet header; SendTcpRaw sends them bare, as the handshake needs. Sending never changes the
 * buffer, so one buffer can be queued to many clients and sent from their threads.
 */
using System;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace Server{
	public class ByteBuffer
	{
		public byte[] Buffer;				//The bytes held by this buffer.
		public int BytePeek;				//The position of the next read or write.

		//A constructor for the ByteBuffer class; the alignment is 1 wherever the program makes one.
		public ByteBuffer(int mySize, int myAlignment)
		{
			Buffer = new byte[mySize];
			BytePeek = 0;
		}

		public int GetPeek() { return BytePeek; }

		public void SetPeek(int myPeek) { BytePeek = myPeek; }

		//Empties the buffer: every byte zeroed and the position back at the start.
		public void Reset()
		{
			Array.Clear(Buffer, 0, Buffer.Length);
			BytePeek = 0;
		}

		public bool EndOfBuffer() { return BytePeek >= Buffer.Length; }

		//Moves to the given offset and returns the byte there, moving past it.
		public byte StartRead(int myOffset = 0)
		{
			BytePeek = myOffset;
			return Readu8();
		}

		//Returns -1 at the end of the buffer (emptying it first when asked), else the next byte.
		public int EndRead(bool myReset)
		{
			if(EndOfBuffer())
			{
				if(myReset) Reset();
				return -1;
			}
			return Readu8();
		}

		//======================================
		//		Reading
		//======================================

		public byte Readu8() { return Buffer[BytePeek++]; }

		public sbyte Reads8() { return (sbyte)Buffer[BytePeek++]; }

		public short Reads16()
		{
			short value = BinaryPrimitives.ReadInt16LittleEndian(Buffer.AsSpan(BytePeek, 2));
			BytePeek += 2;
			return value;
		}

		public int Reads32()
		{
			int value = BinaryPrimitives.ReadInt32LittleEndian(Buffer.AsSpan(BytePeek, 4));
			BytePeek += 4;
			return value;
		}

		public float Readf32()
		{
			float value = BinaryPrimitives.ReadSingleLittleEndian(Buffer.AsSpan(BytePeek, 4));
			BytePeek += 4;
			return value;
		}

		//A u8 length, then one byte a character.
		public string ReadStr2()
		{
			return ReadChars(Readu8());
		}

		//A field of exactly myLength bytes; the zero padding is dropped.
		public string ReadStr3(int myLength)
		{
			return ReadChars(myLength).TrimEnd('\0');
		}

		private string ReadChars(int myLength)
		{
			StringBuilder text = new StringBuilder(myLength);
			for(int i = 0; i < myLength; i++) text.Append((char)Readu8());
			return text.ToString();
		}

		//Reads the check byte that Writes8PlusSafety puts after a value: true when it is the value's complement.
		public bool Reads8Safety(sbyte myValue)
		{
			return Reads8() == (sbyte)~myValue;
		}

		//======================================
		//		Writing
		//======================================

		public void Writeu8(byte myValue) { Buffer[BytePeek++] = myValue; }

		public void Writes8(sbyte myValue) { Buffer[BytePeek++] = (byte)myValue; }

		public void Writes16(short myValue)
		{
			BinaryPrimitives.WriteInt16LittleEndian(Buffer.AsSpan(BytePeek, 2), myValue);
			BytePeek += 2;
		}

		public void Writes32(int myValue)
		{
			BinaryPrimitives.WriteInt32LittleEndian(Buffer.AsSpan(BytePeek, 4), myValue);
			BytePeek += 4;
		}

		public void Writeu32(uint myValue)
		{
			BinaryPrimitives.WriteUInt32LittleEndian(Buffer.AsSpan(BytePeek, 4), myValue);
			BytePeek += 4;
		}

		public void Writef32(float myValue)
		{
			BinaryPrimitives.WriteSingleLittleEndian(Buffer.AsSpan(BytePeek, 4), myValue);
			BytePeek += 4;
		}

		//The characters, then a 0 byte.
		public void WriteStr(string myText)
		{
			WriteChars(myText);
			Writeu8(0);
		}

		//A u8 length, then one byte a character.
		public void WriteStr2(string myText)
		{
			Writeu8((byte)myText.Length);
			WriteChars(myText);
		}

		//A field of exactly myLength bytes: the text, cut to fit, then zeros.
		public void WriteStr3(int myLength, string myText)
		{
			for(int i = 0; i < myLength; i++) Writeu8(i < myText.Length ? (byte)myText[i] : (byte)0);
		}

		private void WriteChars(string myText)
		{
			foreach(char c in myText) Writeu8((byte)c);
		}

		//The value, then its bitwise complement as a check byte.
		public void Writes8PlusSafety(sbyte myValue)
		{
			Writes8(myValue);
			Writes8((sbyte)~myValue);
		}

		//======================================
		//		Sending
		//======================================

		//Sends the written bytes behind GameMaker's packet header: 0xDEADC0DE, the header size 12 and the payload size.
		public void SendTcp(NetworkStream myStream)
		{
			byte[] packet = new byte[12 + BytePeek];
			BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(0, 4), 0xDEADC0DE);
			BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(4, 4), 12);
			BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(8, 4), BytePeek);
			System.Buffer.BlockCopy(Buffer, 0, packet, 12, BytePeek);
			myStream.Write(packet, 0, packet.Length);
		}

		//Sends the written bytes as they are, with no header.
		public void SendTcpRaw(NetworkStream myStream)
		{
			myStream.Write(Buffer, 0, BytePeek);
		}
	}
}
