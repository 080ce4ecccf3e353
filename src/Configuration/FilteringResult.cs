/*
 * Holds the outcome of a filter check as one reason string: a null reason means accepted, and any
 * text means refused.
 */
using System;

namespace cil2as.Configuration
{
	public struct FilteringResult
	{
		public static readonly FilteringResult Accepted = new FilteringResult(null);

		public readonly string Reason;

		public static FilteringResult Refused(string reason, params object[] args)
		{
			if (reason == null) throw new ArgumentNullException("reason");
			// The reason is passed through String.Format, so literal braces in it must be doubled.
			return new FilteringResult(String.Format(reason, args));
		}

		public bool HasBeenAccepted
		{
			get { return Reason == null; }
		}

		private FilteringResult(string reason)
		{
			Reason = reason;
		}
	}
}
