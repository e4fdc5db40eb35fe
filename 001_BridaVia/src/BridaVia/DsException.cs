/*
 * Library exceptions that carry a numeric error code. Without a message, the text is the code as
 * eight hex digits, so code 0x1A gives "Error 0x0000001A".
 */
using System;

namespace BridaVia
{
	public class DsException: Exception
	{
		private uint errorCode;

		public DsException(uint code): base("Error 0x" + code.ToString("X8"))
		{
			errorCode = code;
		}
		public DsException(uint code, string message): base(message)
		{
			errorCode = code;
		}
		public uint getErrorCode()
		{
			return errorCode;
		}
	}

	public class CertificateException: DsException
	{
		public CertificateException(uint code): base(code)
		{
		}
	}

	public class CertificateDataNotFoundException: DsDataNotFoundException
	{
	}
}
