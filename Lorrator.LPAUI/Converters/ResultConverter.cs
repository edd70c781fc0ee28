/*
 * Picks one count row from a ResultInfo and formats it through ResultHelper, steered by a
 * parameter of the form "Format" or "RowType.Format". The row type selects Stage1, Stage2, Stage3
 * or, by default, Total, and the format name selects a ResultHelper.ResultFormat. A value that is
 * not a ResultInfo, a missing row, or a row whose status is not Normal all yield an empty string.
 */
using Lorrator.LPAUI.Helpers;
using Lorrator.LPAUI.Models;
using Lorrator.LPAUI.Models.DatabaseEntities;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Lorrator.LPAUI.Converters
{
    /// <summary>
    /// Used to convert a ResultInfo instance into a particular string value by passing in
    /// 'rowType.resultFormat' as the parameter, e.g. Stage1.ISO4406_1999, Total.ISO4406_2005
    /// </summary>
    public class ResultConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ResultInfo resultInfo)
            {
                string param = parameter as string;
                CountInfo.CountRowType countRowType = CountInfo.CountRowType.Total;
                ResultHelper.ResultFormat resultFormat = ResultHelper.ResultFormat.ISO4406_1999;
                // "Stage1.ISO4406_1999" splits into a row and a format, while "ISO4406_2005" alone
                // keeps the Total row. Any other part count leaves the defaults, Total and
                // ISO4406_1999.
                string[] rowTypeAndFormat = param.Split('.');
                int formatIndex = -1;
                switch (rowTypeAndFormat.Length)
                {
                    case 1:
                        formatIndex = 0;
                        break;

                    case 2:
                        // Names must match enum members exactly, because Enum.Parse is used
                        // case-sensitively here and throws on an unknown name.
                        countRowType = (CountInfo.CountRowType)Enum.Parse(typeof(CountInfo.CountRowType), rowTypeAndFormat[0]);
                        formatIndex = 1;
                        break;
                }

                if(formatIndex >= 0)
                {
                    resultFormat = (ResultHelper.ResultFormat)Enum.Parse(typeof(ResultHelper.ResultFormat), rowTypeAndFormat[formatIndex]);
                }

                CountInfo countInfo;
                switch (countRowType)
                {
                    case CountInfo.CountRowType.Stage1:
                        countInfo = resultInfo.Stage1;
                        break;

                    case CountInfo.CountRowType.Stage2:
                        countInfo = resultInfo.Stage2;
                        break;

                    case CountInfo.CountRowType.Stage3:
                        countInfo = resultInfo.Stage3;
                        break;

                    // Total, and any row type without its own case, reads the Total row.
                    default:
                        countInfo = resultInfo.Total;
                        break;
                }

                if (countInfo != null && countInfo.CountDetails == CountInfo.CountStatus.Normal)
                {
                    return ResultHelper.Format(resultFormat, countInfo);
                }
                return string.Empty;

            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
