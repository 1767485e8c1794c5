/*
 * Loads call settings from a JSON file named on the command line and removes the file once it has
 * been read.
 */
using Comm.Net.Models;
using System;
using System.IO;
using System.Text.Json;
using Newtonsoft.Json;

namespace Comm.Net.Utility
{
    public class ArgumentParser
    {
        public static CallArgument ParseArguments(string[] args)
        {
            // Requires at least three arguments with the file path at index 2. The file is deleted
            // after deserialising, so a second parse of the same arguments fails when it tries to
            // read the file.
            var json = File.ReadAllText(args[2]);
            var callArg = JsonConvert.DeserializeObject<CallArgument>(json);
            File.Delete(args[2]);
            return callArg;
        }

        /// <summary>
        /// Returns 0 instead of throwing when the text is not a valid number, for example "abc"
        /// gives 0.
        /// </summary>
        private static long GetLongValue(string value)
        {
            try
            {
                return Convert.ToInt64(value);
            }
            catch (Exception)
            {
                return 0;
            }
        }
        private static int GetIntValue(string value)
        {
            try
            {
                return Convert.ToInt32(value);
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
