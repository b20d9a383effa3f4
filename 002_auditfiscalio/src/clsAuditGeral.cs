/*
 * Static helpers for reading pipe-delimited SPED lines: one picks a field by position, the other
 * turns a day-month-year string into a DateTime with a fixed fallback.
 */
using System;

namespace audit.fiscal.io
{
    public class clsAuditGeral
    {
        /// <summary>
        /// Splits on '|'. A line starting with a pipe leaves index 0 empty, so "|0000|017|" gives
        /// "0000" at position 1. A position of zero or less is treated as 1, and a position past
        /// the end returns an empty string.
        /// </summary>
        public static string funcGetValue(string pFileLine, int pPipeStart)
        {
            if (string.IsNullOrEmpty(pFileLine)) return string.Empty;

            string[] arrFileLine = pFileLine.Split('|');
            if (arrFileLine.Length <= 1) return string.Empty;

            if (pPipeStart <= 0) pPipeStart = 1;

            string rtFunc = string.Empty;
            try { rtFunc = arrFileLine[pPipeStart]; }
            catch (Exception ex) 
            {
                Exception exc = new Exception("Erro na Linha "+pFileLine,ex);
            }

            return rtFunc;

        }
        /// <summary>
        /// Removes ".", "-", "/" and "\" and then reads the day, month and year from ddMMyyyy
        /// positions. Empty, short or invalid input returns the fixed fallback date.
        /// </summary>
        public static DateTime funcGetDate(string pDateStr)
        {
            if (string.IsNullOrEmpty(pDateStr))
                return new DateTime(1999,1,1);

            pDateStr = pDateStr.Replace(".", "");
            pDateStr = pDateStr.Replace("-", "");
            pDateStr = pDateStr.Replace("/", "");
            pDateStr = pDateStr.Replace("\\", "");
            try
            {
                int year = Convert.ToInt32(pDateStr.Substring(4, 4));
                int month = Convert.ToInt32(pDateStr.Substring(2, 2));
                int day = Convert.ToInt32(pDateStr.Substring(0, 2));

                return new DateTime(year, month, day);
            }
            catch
            {
                return new DateTime(1999, 1, 1);
            }

        }
    }
}
