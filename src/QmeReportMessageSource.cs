using ApplicationSuite.Base.Library;
using System.Globalization;

namespace QME.Data.Plugins
{
    public class QmeReportMessageSource : ISvMessageSourceBase
    {
        private readonly ISvMessageSourceBase _messageSource;

        /// <summary>
        /// Messages come from the "Qme.Web.Pages." resources for the given culture.
        /// </summary>
        public QmeReportMessageSource(CultureInfo cultureInfo)
            : this(SvLocaleManager.GetMessageSource("Qme.Web.Pages.", cultureInfo))
        {
        }

        public QmeReportMessageSource(ISvMessageSourceBase svMessageSource)
        {
            _messageSource = svMessageSource;
        }

        public string GetById(string key)
        {
            // Resx values are delimited by _ instead of ' ' so must replace string before getting msg source.
            return _messageSource.GetById("QmeReport_string_" + key.Replace(" ", "_"));
        }
    }
}
