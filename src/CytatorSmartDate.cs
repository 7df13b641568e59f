using System;
using CoreLibrary.Properties;

namespace CoreLibrary
{
    /// <summary>
    /// A date field that may be empty, set from text, a DateTime or a nullable DateTime.
    /// </summary>
    [Serializable]
    public struct CytatorSmartDate
    {
        private DateTime? _date;

        public bool IsEmpty
        {
            get { return !_date.HasValue; }
        }

        /// <summary>
        /// Empty text empties the date; other text must be a date.
        /// </summary>
        public string Text
        {
            get { return _date.HasValue ? _date.Value.ToString() : string.Empty; }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    _date = null;
                    return;
                }

                DateTime date;
                if (!DateTime.TryParse(value, out date))
                    throw new ArgumentException(Resources.ValueNotSmartDateException, "value");
                _date = date;
            }
        }

        /// <summary>
        /// An empty date has no DateTime value to read.
        /// </summary>
        public DateTime Date
        {
            get
            {
                if (!_date.HasValue)
                    throw new InvalidOperationException(Resources.StringToDateException);
                return _date.Value;
            }
            set { _date = value; }
        }

        public DateTime? DateNullable
        {
            get { return _date; }
            set { _date = value; }
        }

        public override string ToString()
        {
            return Text;
        }

        /// <summary>
        /// A null or empty text equals the empty date; other text is compared as a date.
        /// </summary>
        public static bool operator ==(CytatorSmartDate date, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return date.IsEmpty;

            DateTime parsed;
            return DateTime.TryParse(text, out parsed) && date._date == parsed;
        }

        public static bool operator !=(CytatorSmartDate date, string text)
        {
            return !(date == text);
        }

        public override bool Equals(object obj)
        {
            return obj is CytatorSmartDate && ((CytatorSmartDate)obj)._date == _date;
        }

        public override int GetHashCode()
        {
            return _date.GetHashCode();
        }
    }
}
