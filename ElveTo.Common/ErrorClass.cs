/*
 * Classifies an operation's outcome; ErrorClassExtensions maps each class to HTTP status.
 */
namespace ElveTo.Common
{
	public enum ErrorClass
	{
		NoError = 0,
		Client = 1,
		Configuration = 2,
		Permanent = 3,
		System = 4,
		Temporary = 5,
		Unknown = 6
	}
}
