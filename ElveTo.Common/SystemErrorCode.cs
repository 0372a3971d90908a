/*
 * Names numeric system error codes, with ErrorUnknown as the zero default.
 */
namespace ElveTo.Common
{
	public enum SystemErrorCode
	{
		ErrorUnknown = 0,
		ErrorSemTimeout = 121,
		ErrorNetnameDeleted = 64,
		ErrorConnectionInvalid = 1229
	}
}
