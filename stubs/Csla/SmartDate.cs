// Stand-in for the CSLA .NET library, which no registry here serves: only the members CoreLibrary calls.
using System;

namespace Csla
{
	/// <summary>
	/// A date that may be empty, set and read as text, DateTime or nullable DateTime.
	/// </summary>
	[Serializable]
	public struct SmartDate
	{
		private DateTime? _date;

		public static TimeZoneInfo DefaultTimeZoneClientInfo { get; } = TimeZoneInfo.Local;

		public bool IsEmpty => !_date.HasValue;

		/// <summary>Empty text is the empty date; other text must parse as a date.</summary>
		public string Text
		{
			set { _date = string.IsNullOrWhiteSpace(value) ? (DateTime?)null : DateTime.Parse(value); }
		}

		/// <summary>The empty date reads as DateTime.MinValue, and MinValue sets it.</summary>
		public DateTime Date
		{
			get { return _date ?? DateTime.MinValue; }
			set { _date = value == DateTime.MinValue ? (DateTime?)null : value; }
		}

		public DateTime? DateNullable
		{
			get { return _date; }
			set { _date = value; }
		}

		public string ToString(string format)
		{
			return _date.HasValue ? _date.Value.ToString(format) : string.Empty;
		}

		public static DateTime ConvertToLocalTime(TimeZoneInfo timeZone, DateTime value)
		{
			return TimeZoneInfo.ConvertTime(value, timeZone ?? TimeZoneInfo.Local);
		}

		/// <summary>A null or empty text equals the empty date; other text is compared as a date.</summary>
		public static bool operator ==(SmartDate date, string text)
		{
			if (string.IsNullOrWhiteSpace(text))
				return date.IsEmpty;

			DateTime parsed;
			return DateTime.TryParse(text, out parsed) && date._date == parsed;
		}

		public static bool operator !=(SmartDate date, string text)
		{
			return !(date == text);
		}

		public override bool Equals(object obj)
		{
			return obj is SmartDate && ((SmartDate)obj)._date == _date;
		}

		public override int GetHashCode()
		{
			return _date.GetHashCode();
		}
	}
}
