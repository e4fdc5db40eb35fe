/*
 * Holds two sets of integer status constants that callers compare results against: the VFS_ codes
 * count upward from VFS_OK at 0, and the CVS_ codes use 0 for CVS_VALID with each other outcome a
 * distinct negative number.
 */
namespace BridaVia
{
	public class DsSystem
	{
		public const int VFS_OK					= 0;
		public const int VFS_INPROGRESS			= 1;
		public const int VFS_CERT_NOT_FOUND		= 2;
		public const int VFS_CERT_USAGE			= 3;
		public const int VFS_ALG_NOT_FOUND		= 4;
		public const int VFS_INVALID			= 5;
		public const int VFS_BAD_FORMAT			= 6;

		/// <summary>
		/// Because CVS_VALID is 0 and every other CVS_ value is negative, a caller can test any
		/// status for "less than zero" to detect a failed check.
		/// </summary>
		public const int CVS_VALID				=  0;
		public const int CVS_REVOKED			= -1;
		public const int CVS_NOT_EFFECTIVE		= -2;
		public const int CVS_CRL_NOT_EFFECTIVE	= -3;
		public const int CVS_BROKEN				= -4;
		public const int CVS_CRL_BROKEN			= -5;
		public const int CVS_VIOLATE_POLICY		= -6;
		public const int CVS_CRL_VIOLATE_POLICY	= -7;
		public const int CVS_UNKNOWN_CA			= -8;
		public const int CVS_UNKNOWN_CRL		= -9;
		public const int CVS_UNREFERENCED_CA	= -10;
		public const int CVS_VIOLATE_USAGE		= -12;
		public const int CVS_STORAGE_ERROR		= -13;
		public const int CVS_OCSP_TRANSPORT_ERROR	= -14;
		public const int CVS_OCSP_CERT_ERROR	= -15;
		public const int CVS_OCSP_BROKEN		= -16;
		public const int CVS_OCSP_DIFFERENT_TIME= -17;
		public const int CVS_ALG_NOT_SUPPORTED	= -18;
		public const int CVS_OCSP_CERT_CA_ERROR	= -19;
	}
}
