/*
 * Maps an ErrorClass to the HTTP status code reported for it.
 */
using System.Net;

namespace ElveTo.Common
{
	public static class ErrorClassExtensions
	{
		public static HttpStatusCode GetHttpStatusCode(this ErrorClass errorClass)
		{
			switch (errorClass)
			{
			case ErrorClass.NoError:
			case ErrorClass.Permanent:
			case ErrorClass.Temporary:
				// Permanent and Temporary failures still report 200 OK.
				return HttpStatusCode.OK;

			case ErrorClass.Client:
			case ErrorClass.Configuration:
				return HttpStatusCode.BadRequest;
			}

			// System, Unknown and any undefined enum value give 500.
			return HttpStatusCode.InternalServerError;
		}
	}
}
