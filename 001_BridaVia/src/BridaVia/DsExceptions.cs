/*
 * Defines exception types that each pass a fixed numeric code to the DsException base, with or
 * without a message. The transport and TSP exceptions instead add a caller-supplied sub-code to
 * their own base offset, so one type can carry a range of codes.
 */
namespace BridaVia
{
	public class DsInvalidParamException: DsException
	{
		public DsInvalidParamException(): base(0x70000003)
		{
		}
		public DsInvalidParamException(string message): base(0x70000003, message)
		{
		}
	}

	public class DsInvalidOperationException: DsException
	{
		public DsInvalidOperationException(): base(0x70000002)
		{
		}
		public DsInvalidOperationException(string message): base(0x70000002, message)
		{
		}
	}

	public class DsDataNotFoundException: DsException
	{
		public DsDataNotFoundException(): base(0x70000004)
		{
		}
		public DsDataNotFoundException(string message): base(0x70000004, message)
		{
		}
	}

	public class DsDataCorruptedException: DsException
	{
		public DsDataCorruptedException(): base(0x70000005)
		{
		}
		public DsDataCorruptedException(string message): base(0x70000005, message)
		{
		}
	}

	public class DsAlgorithmException: DsException
	{
		public DsAlgorithmException(): base(0x70000006)
		{
		}
		public DsAlgorithmException(string message): base(0x70000006, message)
		{
		}
	}

	public class DsTransportException: DsException
	{
		/// <summary>
		/// The sub-code is added to the base, so for example e = 5 gives 0x70000105; the caller
		/// must keep e small enough not to reach another base.
		/// </summary>
		public DsTransportException(uint e): base(0x70000100 + e)
		{
		}
		public DsTransportException(uint e, string message): base(0x70000100 + e, message)
		{
		}
	}

	public class DsTspException: DsException
	{
		public DsTspException(uint e): base(0x70000800 + e)
		{
		}
		public DsTspException(uint e, string message): base(0x70000800 + e, message)
		{
		}
	}
}
