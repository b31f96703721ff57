// Stand-in for the platform's common extension methods.
using System;
using System.Text;

namespace Fenlalio.CommonLibrary.Common
{
    public static class Extensions
    {
        /// <summary>The messages of the exception and of its inner exceptions, then its stack trace.</summary>
        public static string GetAllMessagesAndStackTrace(this Exception exception)
        {
            var text = new StringBuilder();
            for (var current = exception; current != null; current = current.InnerException)
            {
                text.AppendLine(current.Message);
            }
            return text.Append(exception.StackTrace).ToString();
        }

        public static byte[] ToByteArray(this string text, Encoding encoding)
        {
            return encoding.GetBytes(text);
        }
    }
}
