/*
 * Converts minutes, hours, days and years to seconds. A year counts as 365 days, so Years(1) gives
 * 31,536,000.
 */
namespace PrilaRia.Common
{
    public static class Timeout
    {
        public static double Minutes(double mins)
        {
            return mins*60;
        }

        public static double Hours(double hours)
        {
            return hours*60*60;
        }

        public static double Days(double days)
        {
            return days*60*60*24;
        }

        public static double Years(double years)
        {
            return years*365*60*60*24;
        }
    }
}
