// Stand-in for the Persia calendar library, which no package registry serves here.
// It holds only what src/Database.cs calls and converts through System.Globalization.PersianCalendar.
using System;
using System.Globalization;

namespace Persia
{
    public class SolarDate
    {
        /// <summary>Year, month and day of the Persian date.</summary>
        public int[] ArrayType { get; private set; }

        public SolarDate(int year, int month, int day)
        {
            ArrayType = new int[] { year, month, day };
        }
    }

    public static class Calendar
    {
        public static SolarDate ConvertToPersian(DateTime date)
        {
            PersianCalendar pc = new PersianCalendar();
            return new SolarDate(pc.GetYear(date), pc.GetMonth(date), pc.GetDayOfMonth(date));
        }
    }
}
