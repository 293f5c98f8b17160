using NodeNet;
using System;

namespace PriviTro {

public class MemoryBuffer : AbstractBuffer {
	
	private long _Position;
	private byte [] Data; 
	private int dataOffset;
	private int dataLength;
	
	public void Init (byte [] data, int offset, int length) {
		Data = data;
		dataOffset = offset;
		dataLength = length;
	}

	public void SetSize (int size) {
		Init (new byte [size], 0, size);
	}

	public byte [] GetData () {
		return Data;
	}
	public int GetDataOffset () {
		return dataOffset;
	}

	protected override long GetPosition () {
		return _Position;
	}
 
	protected override long GetLength () {
		return dataLength;
	}

	protected override int Seek (long offset) {
		if (offset < 0)
			_Position = dataLength + (int) offset;
		else
			_Position = (int) offset;
		return 0;
	}

	public override int Write (byte [] data, int offset, int count) {
		if (_Position + count > dataLength)
			count = dataLength - (int) _Position;
		Array.Copy (data, offset, Data, dataOffset + _Position, count);
		_Position += count;
		return count;
	}

	public override int ReadBytes (byte [] dest, int destOffset, int count) {
		if (_Position + count > dataLength)
			count = dataLength - (int) _Position;
		Array.Copy (Data, dataOffset + _Position, dest, destOffset, count);
		_Position += count;
		return count;
	}
}
}
