/*
 * Builds a Basic-style token from the data parts and a password.
 */
using System;
using System.Text;

namespace Comm.Net.Utility
{
    public class TokenUtility
    {
        public static string GetBasicToken(string[] data, string password)
        {
            try
            {
                // Parts are joined with '#' and the password appended after ':', then
                // ASCII-encoded and Base64-encoded; ["a","b"] with "p" encodes "a#b:p". Any
                // exception yields null.
                return Convert.ToBase64String(Encoding.ASCII.GetBytes(string.Join('#', data) + ":" + password));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
