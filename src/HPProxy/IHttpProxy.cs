using System;
using System.IO; 						//stream class use

using System.Collections.Specialized; 	// name value collection use
using System.Net; 						//used for the http content processing abilities 

namespace Com.HP.App.HPToolkit.HPProxy
{
	/// <summary>
	/// Description: Interface is used as a guide for the 
	/// http proxy implmentation.
	/// </summary>
	public enum HttpProxyReturnValue{Success,SuccessClose,WriteException,ReadException};

	public delegate void DataReadEventHandler(object sender,ConnectionEventArgs e);
	
	public delegate void DataWriteEventHandler(object sender,ConnectionEventArgs e);

	
	/// <summary>
	/// Description: This is a place to park hold the ability of the HttpProxy to 
	/// provide data in this style. 
	/// </summary>
	public interface IHttpProxy
	{
		event DataWriteEventHandler DataWrite;

		event DataReadEventHandler DataRead;
		
		/// <summary>
		/// Sends the request text over the given stream and reports the outcome as an
		/// HttpProxyReturnValue.
		/// </summary>
		HttpProxyReturnValue DoRequest(Stream connection, string request);

		string Request 
		{
			get;
		}

		HttpResponse Response
		{
			get;
		}

		Byte[] ResponseData
		{
			get;
		}

		string RawResponse
		{
			get;
		}

		string Location
		{
			get;
		}

		string ReadExceptionMsg
		{
			get;
		}

		string WriteExceptionMsg
		{
			get;
		}

	}
}
