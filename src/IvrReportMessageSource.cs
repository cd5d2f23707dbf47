/*
 * Looks up localized IVR report strings by prefixing each key with "ReportIvr_" and delegating to
 * a wrapped message source, which the culture constructor obtains using the "Qme.Web.Pages."
 * prefix.
 */
using System.Globalization;
using ApplicationSuite.Base.Library;

namespace QME.Data.Plugins {
    public class IvrReportMessageSource : ISvMessageSourceBase {
        private readonly ISvMessageSourceBase _messageSource;

        public IvrReportMessageSource(CultureInfo cultureInfo) : this(SvLocaleManager.GetMessageSource("Qme.Web.Pages.", cultureInfo)) { }

        public IvrReportMessageSource(ISvMessageSourceBase messageSource) {
            _messageSource = messageSource;
        }

        public string GetById(string key) {
            // For example, "Call Volume" becomes "ReportIvr_Call_Volume"; a null key throws here.
            return _messageSource.GetById(string.Format("ReportIvr_{0}", key.Replace(" ", "_")));
        }
    }
}
