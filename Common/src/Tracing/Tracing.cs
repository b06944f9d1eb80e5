using System;

namespace Tracing
{
	public enum Severity
	{
		Verbose_1,
		Info,
		Warning,
		Error
	}

	//----------------------------------------------------
	// Entry

	/// <summary>
	/// One message for the trace; an entry made around another keeps it as Inner.
	/// </summary>
	public class Entry
	{
		public string			Message;
		public readonly Severity	Severity;
		public readonly Entry		Inner;

		public Entry(string Message, Severity Severity) : this(Message, Severity, null)
		{
		}

		public Entry(string Message, Severity Severity, Entry Inner)
		{
			this.Message = Message;
			this.Severity = Severity;
			this.Inner = Inner;
		}

		public Entry(Entry Inner) : this(null, Inner.Severity, Inner)
		{
		}

		public void Prefix(string sPrefix)
		{
			Message = sPrefix + Message;
		}

		/// <summary>
		/// Extra fields that a kind of entry carries next to the message; FieldNames lists their
		/// names in the same order. A plain entry has none.
		/// </summary>
		protected virtual object[] FieldValues
		{
			get { return new object[0]; }
		}

		protected virtual string[] FieldNames
		{
			get { return new string[0]; }
		}

		/// <summary>
		/// The entry on one line, its fields after the message, each inner entry below it,
		/// indented one tab deeper.
		/// </summary>
		public override string ToString()
		{
			string sText = Severity + ": " + Message;

			object[] Values = FieldValues;
			string[] Names = FieldNames;
			for (int i = 0; i < Names.Length; i++)
				sText += " [" + Names[i] + ": " + Values[i] + "]";

			if (Inner != null)
				sText += Environment.NewLine + "\t" + Inner.ToString().Replace(Environment.NewLine, Environment.NewLine + "\t");

			return sText;
		}
	}

	//----------------------------------------------------
	// Error

	public class Error : Entry
	{
		public readonly Exception	Exception;

		public Error(string Message, Exception Exception, Severity Severity)
			: base(Message + Exception.Message, Severity)
		{
			this.Exception = Exception;
		}

		public override string ToString()
		{
			return base.ToString() + Environment.NewLine + Exception;
		}
	}

	//----------------------------------------------------
	// Broker

	public class Broker
	{
		public static void Write(Entry Entry)
		{
			System.Diagnostics.Trace.WriteLine(Entry.ToString());
		}

		public static Error ErrorFromException(Exception Exception)
		{
			return ErrorFromException(string.Empty, Exception);
		}

		public static Error ErrorFromException(string sMessage, Exception Exception)
		{
			return ErrorFromException(sMessage, Exception, Severity.Error);
		}

		public static Error ErrorFromException(string sMessage, Exception Exception, Severity Severity)
		{
			return new Error(sMessage, Exception, Severity);
		}
	}
}
