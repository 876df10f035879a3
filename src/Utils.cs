/*
 * Provides static helpers for the provider: building the registry subkey path from two fixed
 * strings, and turning an exception into a multi-line text report that is returned to the caller
 * rather than logged here.
 */
using log4net;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace xProvDotNet
{
    public class Utils
    {
        public static string GetRegPath()
        {
            string Product = @"xProv HW VSS Provider";
            string Company = @"IBM Corporation";

            // The result is a relative subkey with backslash separators,
            // "Software\<company>\<product>"; it names no hive, so the caller picks the root key.
            return string.Format(@"Software\{0}\{1}", Company, Product);
        }

        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static String GenerateUnhandledExceptionErrorMessage(Exception ex)
        {
            StringBuilder returnMessage = new StringBuilder();
            returnMessage.Append("Internal Error, please contact XIV support.\n");
            returnMessage.AppendLine("Error Message:" + ex.Message);
            returnMessage.AppendLine("\n\nError Information:\n");
            returnMessage.AppendLine("--------------------------------");
            // ex.ToString() already carries the message, any inner exceptions and the stack trace.
            // The explicit sections below add those parts again.
            returnMessage.Append(ex.ToString());
            if (ex.InnerException != null)
            {
                returnMessage.Append("Inner Exception:");
                returnMessage.Append(ex.InnerException.ToString());
            }
            returnMessage.Append("\nStack Trace:");
            returnMessage.Append(ex.StackTrace);

            return returnMessage.ToString();
        }
    }
}
