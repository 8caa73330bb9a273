/*
 * Query helpers that set a timeout on the given connection, send the query and strip trailing NUL
 * and newline characters from the reply.
 */
using AgtAppUtilClass;
using System;
using System.Windows.Forms;
namespace Agilent.Velmevio.Apps.SATA2
{
    public class MyUtils
    {
        public MyUtils()
        {}
        public static string ReturnQuery(string RPICommand, Sicl IO)
        {
            try
            {
				IO.Timeout = 40000;
                // NULs are trimmed before newlines, so a reply ending in newline then NUL loses
                // both. The timeout stays set on the connection afterwards.
                return IO.Query(RPICommand).Trim(new Char[] {'\0'}).Trim(new Char[] {'\n'});
            }
            catch(Exception ex)
            {
                // Failures are rewrapped with the full exception text, so callers always see a
                // plain Exception.
                throw new Exception("There was an error while performing MyUtils. - (" + ex + ")");
            }
        }
		public static string ReturnQuery(string RPICommand, Sicl IO, int Timeout)
		{
			try
			{
				IO.Timeout = Timeout;
				return IO.Query(RPICommand).Trim(new Char[] {'\0'}).Trim(new Char[] {'\n'});
			}
			catch(Exception ex)
			{
				throw new Exception("There was an error while performing MyUtils. - (" + ex + ")");
			}
		}
    }

}
