using System;
using System.Net;

namespace Com.HP.App.HPToolkit.HPProxy
{
	/// <summary>
	/// Form-URL-encodes POST body values as UTF-8.
	/// </summary>
	public static class UTF8Encoder
	{
		public static string Encode(string value)
		{
			return WebUtility.UrlEncode(value);
		}
	}
}
