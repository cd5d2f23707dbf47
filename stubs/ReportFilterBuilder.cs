// Stands in for the platform's report filter reader. It reads the string that the reports'
// BuildFilterPart writes: "PERIOD:<period>[|yyyy-MM-dd[|yyyy-MM-dd]]" followed by "§TYPE:v1,v2"
// parts, and refuses a condition type that is not a key of the report's condition-to-field map.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ApplicationSuite.Base.Library.Reporting
{
    public enum ReportDateTimePeriods
    {
        Custom,
        Yesterday
    }

    public class ReportFilterBuilder
    {
        private const string PERIOD = "PERIOD";

        private readonly Dictionary<string, string> _conditionToFieldMap;
        private readonly Dictionary<string, string> _conditions;

        public ReportFilterBuilder(string filter, Dictionary<string, string> conditionToFieldMap)
            : this(conditionToFieldMap, new Dictionary<string, string>())
        {
            foreach (var part in (filter ?? "").Split(new[] { '§' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = part.IndexOf(':');
                if (separator < 0) throw new FormatException(string.Format("Filter part without a condition type: {0}", part));
                Set(part.Substring(0, separator), part.Substring(separator + 1));
            }
        }

        private ReportFilterBuilder(Dictionary<string, string> conditionToFieldMap, Dictionary<string, string> conditions)
        {
            _conditionToFieldMap = conditionToFieldMap;
            _conditions = conditions;
        }

        /// <summary>
        /// Custom takes its dates from the filter (one date is a single day); Yesterday is the day
        /// before today. Without a period there are no dates.
        /// </summary>
        public bool GetPeriodValues(out DateTime dStart, out DateTime dEnd)
        {
            dStart = dEnd = DateTime.MinValue;
            var parts = GetCondition(PERIOD, true, true).Split('|');
            ReportDateTimePeriods period;
            if (!Enum.TryParse(parts[0], out period)) return false;

            if (period == ReportDateTimePeriods.Yesterday)
            {
                dStart = dEnd = DateTime.Today.AddDays(-1);
                return true;
            }
            if (parts.Length < 2) return false;
            dStart = DateTime.ParseExact(parts[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            dEnd = parts.Length > 2 ? DateTime.ParseExact(parts[2], "yyyy-MM-dd", CultureInfo.InvariantCulture) : dStart;
            return true;
        }

        public string GetPeriodCondition(bool withFieldName)
        {
            DateTime dStart, dEnd;
            if (!GetPeriodValues(out dStart, out dEnd)) return string.Empty;
            return (withFieldName ? _conditionToFieldMap[PERIOD] : "") + string.Format(CultureInfo.InvariantCulture,
                " BETWEEN '{0:yyyy-MM-dd} 00:00:00' AND '{1:yyyy-MM-dd} 23:59:59'", dStart, dEnd);
        }

        /// <summary>
        /// An exact compare gives the raw value; otherwise a SQL " IN ('a', 'b')" with quotes
        /// doubled. An absent condition gives an empty string. The stand-in database compares as
        /// its columns do, so caseSensitive changes nothing here.
        /// </summary>
        public string GetCondition(string type, bool exactCompare, bool caseSensitive)
        {
            string value;
            if (!_conditions.TryGetValue(type, out value)) return string.Empty;
            if (exactCompare) return value;
            return string.Format(" IN ({0})", string.Join(", ", GetConditionList(type).Select(v => "'" + v.Replace("'", "''") + "'")));
        }

        public List<string> GetConditionList(string type)
        {
            string value;
            if (!_conditions.TryGetValue(type, out value)) return new List<string>();
            return value.Split(',').Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
        }

        public bool HasCondition(string type)
        {
            return _conditions.ContainsKey(type);
        }

        /// <summary>
        /// Returns a copy with one condition set; a null value removes it.
        /// </summary>
        public ReportFilterBuilder SetCondition(string type, string value)
        {
            var copy = new ReportFilterBuilder(_conditionToFieldMap, new Dictionary<string, string>(_conditions));
            copy.Set(type, value);
            return copy;
        }

        private void Set(string type, string value)
        {
            if (!_conditionToFieldMap.ContainsKey(type)) throw new ArgumentException(string.Format("Unknown filter condition type: {0}", type), "type");
            if (value == null) _conditions.Remove(type);
            else _conditions[type] = value;
        }
    }
}
