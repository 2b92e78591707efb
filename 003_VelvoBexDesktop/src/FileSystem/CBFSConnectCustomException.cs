using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using callback.CBFSConnect;

namespace VelvoBex.Desktop.FileSystem
{
	/// <summary>
	/// Unlike most regular CBFS Connect exceptions, this exception takes into
	/// account Win32-specific error codes.
	/// </summary>
	public class CBFSConnectCustomException : CBFSConnectCbfsException
	{
		private int _ErrorCode;

		/// <summary>
		/// Class constructor.
		/// </summary>
		protected CBFSConnectCustomException(SerializationInfo si, StreamingContext sc) : base(si, sc)
		{
			_ErrorCode = (int)si.GetValue("errorCode", typeof(int));
		}

		public CBFSConnectCustomException(int errorCode)
		{
			_ErrorCode = errorCode;
		}

		/// <summary>
		/// The uint is cast unchecked, so values above int.MaxValue become negative.
		/// </summary>
		public CBFSConnectCustomException(uint errorCode)
		{
			_ErrorCode = (int)errorCode;
		}

		/// <summary>
		/// Message-only constructors use 0 as the error code.
		/// </summary>
		public CBFSConnectCustomException(string message) : base(message)
		{
			_ErrorCode = 0;
		}

		public CBFSConnectCustomException(int errorCode, string message) : base(message)
		{
			_ErrorCode = errorCode;
		}

		public CBFSConnectCustomException(string message, Exception ex) : base(message, ex)
		{
			_ErrorCode = 0;
		}

		public CBFSConnectCustomException(int errorCode, string message, Exception ex) : base(message, ex)
		{
			_ErrorCode = errorCode;
		}

		[SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("errorCode", this.ErrorCode);
		}

		/// <summary>
		/// Gets the underlying Win32 error code.
		/// </summary>
		/// <returns>Underlying Win32 error code.</returns>
		public int ErrorCode
		{
			get { return _ErrorCode; }
		}
	}
}
