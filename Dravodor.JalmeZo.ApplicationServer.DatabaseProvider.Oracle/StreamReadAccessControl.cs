using System;
using System.IO;

using Oracle.DataAccess.Types;

namespace Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle
{
	/// <summary>
	/// A stream over a property's BLOB that owns the BLOB and releases it when closed. When reading
	/// is denied (the BLOB was just created for writing), Read throws and CanRead is false.
	/// </summary>
	internal class StreamReadAccessControl : Stream
	{
		private readonly OracleBlob _Blob;
		private readonly bool _ReadDenied;

		public StreamReadAccessControl(OracleBlob blob, bool readDenied)
		{
			_Blob = blob;
			_ReadDenied = readDenied;
		}

		public override bool CanRead
		{
			get { return !_ReadDenied && _Blob.CanRead; }
		}

		public override bool CanSeek
		{
			get { return _Blob.CanSeek; }
		}

		public override bool CanWrite
		{
			get { return _Blob.CanWrite; }
		}

		public override long Length
		{
			get { return _Blob.Length; }
		}

		public override long Position
		{
			get { return _Blob.Position; }
			set { _Blob.Position = value; }
		}

		public override void Flush()
		{
			_Blob.Flush();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (_ReadDenied)
				throw new NotSupportedException();
			return _Blob.Read(buffer, offset, count);
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return _Blob.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			_Blob.SetLength(value);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			_Blob.Write(buffer, offset, count);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_Blob.Dispose();
			base.Dispose(disposing);
		}
	}
}
