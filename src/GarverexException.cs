using System;
using System.Runtime.Serialization;

namespace Garverex.Data.GarverexClient
{
	/// <summary>
	/// TiMesten Exception Type. This will be the attributes and methods of 
        /// exceptions.
	/// </summary>
        /// <example>
        /// An Exception may be thrown by GarverexConnection and GarverexCommand.
        /// 
        /// <code>
        /// GarverexConnection connection = new GarverexConnection("Driver={TimesTen 6.0};DataStore=temp;OracleNetServiceName=;Trace=0");
        /// try {
        ///     connection.Open();
        /// } catch (GarverexException te) {
        ///     /* Process your exception */
        /// } 
        /// </code>
        /// 
        /// A command object can throw an Exception during execution or preparation.
        /// 
        /// <code>
        /// GarverexConnection connection = new GarverexConnection("Driver={TimesTen 6.0};DataStore=temp;OracleNetServiceName=;Trace=0");
        /// connection.Open();
        /// GarverexCommand command = new GarverexCommand("select col1, col2, col3, col4 from myTable", connection);
        /// command.Prepare();
        /// 
        /// try {
        ///     int rows = command.ExecuteNonQuery();
        /// } catch (GarverexException te) {
        ///     /* Process your exception here */
        /// }
        /// </code>
        /// </example>
	[Serializable]
	public sealed class GarverexException : SystemException
	{
		private int errorCode;
        /// <summary>
        /// Stays false unless the isFatal constructor is used; readers terminate the connection
        /// only when it is true.
        /// </summary>
        private bool isFatal;
		GarverexError		error;

		internal GarverexException(): base()
		{
			
		}

		internal GarverexException(string msg) : base (msg)
		{
		}

		internal GarverexException(string msg, Exception ex) : base (msg, ex)
		{
		}

		internal GarverexException(string msg, bool isFatal, Exception inner) : base (msg, inner)
		{
			// The only constructor that can mark an error fatal, which makes callers terminate the
			// connection.
			this.isFatal = isFatal;
		}
				
		internal GarverexException(string msg, int errno): this(msg)
		{
			// Number stays 0 for exceptions built without an error code.
			errorCode = errno;
		}

		/// <summary>
		/// Restores only base Exception state; errorCode, isFatal and error are not serialized, so
		/// they come back as defaults.
		/// </summary>
		private GarverexException(SerializationInfo info, StreamingContext context): base (info, context) 
		{
		}

		internal GarverexException(string msg, int errno, GarverexError error): this (msg, errno)
		{
			// Error is null unless this constructor is used.
			this.error = error;
		}

	  	/// <summary>
	  	/// Gets a number that represents the error value.
	  	/// </summary>
		public int Number 
		{
			get 
			{ 
				return errorCode; 
			}
		}

		/// <summary>
		/// Gets a <see cref="GarverexError"/> object that provides additional (TiMesto specific) information about the error.
		/// </summary>
		public GarverexError Error 
		{
			get 
			{ 
				return error; 
			}
		}

		/// <summary>
		/// Gets a value indicating whether the encounted error was fatal or non-fatal.
		/// </summary>
		/// <value><c>true</c> if this instance is fatal; otherwise, <c>false</c>.</value>
		internal bool IsFatal 
		{
			get 
			{ 
				return isFatal; 
			}
		}
      }
}
