/*
 * Exception that carries the name of the command-line option that caused it, readable through
 * OptionName and kept across serialization.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace NDesk.Options
{
	[Serializable]
	public class OptionException : Exception
	{
		string option;

		/// <summary>
		/// Leaves OptionName null.
		/// </summary>
		public OptionException ()
		{
		}

		public OptionException (string message, string optionName)
			: base (message)
		{
			this.option = optionName;
		}

		public OptionException (string message, string optionName, Exception innerException)
			: base (message, innerException)
		{
			this.option = optionName;
		}

		/// <summary>
		/// Reads the same "OptionName" key that GetObjectData writes, so the two must stay in step.
		/// </summary>
		protected OptionException (SerializationInfo info, StreamingContext context)
			: base (info, context)
		{
			this.option = info.GetString ("OptionName");
		}

		public string OptionName {
			get {return this.option;}
		}

		[SecurityPermission (SecurityAction.LinkDemand, SerializationFormatter=true)]
		public override void GetObjectData (SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData (info, context);
			info.AddValue ("OptionName", option);
		}
	}
}
