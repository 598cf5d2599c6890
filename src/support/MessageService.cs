/*
 * Collects the program's output in the shared Program.sb and sends it to the response file, the
 * console or both, as Program.config directs. Callers add text through CreateResponse.
 * GenerateErrorResponse lays out an error in the configured TXT, JSON or CSV format, passes it
 * through CreateResponse with both outputs on, and exits. SendJsonRpcRequest wraps a method name
 * and its parameters into a request object and hands it to Program.JsonRpcClient.
 */
using static FiskalizujDll.Process;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FiskalizujEXE.support
{
    public static class MessageService
    {
        /// <summary>
        /// Any error forces both console and file output, whatever was configured, and then exits
        /// the process with code 1.
        /// </summary>
        public static void GenerateErrorResponse(string reason, string details = null)
        {
            // Turning SaveToFile on makes CreateResponse take its file branch. That branch writes
            // the file and then prints it, because WriteToConsole is also set.
            Program.config.WriteToConsole = true;
            Program.config.SaveToFile = true;

            var response = "";

            Format responseFormat;
            // An unset format defaults to "TXT". Enum.TryParse is case-sensitive here, so a value
            // that is not a member's upper-case name gives default(Format), which is CSV.
            Enum.TryParse<Format>(Program.config.ResponseFormat == null ? "TXT" : Program.config.ResponseFormat, out responseFormat);
            switch (responseFormat)
            {
                case Format.JSON:
                    // For reason "X" and no details, this serialises {"status": "error", "reason":
                    // "X"}. The details key is added only when details is non-empty.
                    var result = new JObject { { "status", "error" }, { "reason", reason } };
                    if (!String.IsNullOrEmpty(details))
                    {
                        result["details"] = details;
                    }

                    response = result.ToString();
                    break;
                case Format.TXT:
                    response = "status;error" + Environment.NewLine;
                    response += "reason;" + reason;

                    if (!String.IsNullOrEmpty(details))
                    {
                        response += Environment.NewLine + "details;" + details;
                    }
                    break;
                // CSV puts the keys in a header row and the values in a second row, e.g.
                // "status;reason" followed by "error;X".
                case Format.CSV:
                    if (!String.IsNullOrEmpty(details))
                    {
                        response = "status;reason;details" + Environment.NewLine;
                        response += "error;" + reason + ";" + details;
                    }
                    else
                    {
                        response = "status;reason" + Environment.NewLine;
                        response += "error;" + reason;
                    }
                    break;
            }

            // The error is appended to whatever Program.sb already holds, then written in the
            // configured ResponseEncoding, replacing the response file.
            CreateResponse(response, true, true);
            Environment.Exit(1);
        }

        /// <summary>
        /// A non-empty resultBasic is appended to Program.sb first. applyEncoding picks
        /// Program.config.ResponseEncoding instead of UTF-8, and overwriteResponseFile chooses
        /// replacing over appending.
        /// </summary>
        public static void CreateResponse(string resultBasic = null, bool applyEncoding = false, bool overwriteResponseFile = true)
        {
            if (!String.IsNullOrEmpty(resultBasic))
            {
                Program.sb.Append(resultBasic);
            }

            // Without file output, the buffer is printed if console output is on and then emptied,
            // so the next call starts fresh.
            if (!Program.config.SaveToFile)
            {
                if (Program.config.WriteToConsole)
                {
                    Console.WriteLine(Program.sb);
                }

                //clear stringbuilder
                Program.sb.Remove(0, Program.sb.Length);
                return;
            }
            // With file output on and an empty buffer, nothing is written or printed and no folder
            // is created.
            if (String.IsNullOrEmpty(Program.sb.ToString()))
            {
                return;
            }
            // ResponsePath names a file, so this creates its parent folder. The returned folder is
            // not used here.
            FileManager.CheckAndCreateDirectory(Program.config.ResponsePath);


            if (applyEncoding)
            {
                if (overwriteResponseFile)
                {
                    // Encoding.GetEncoding throws for an unknown encoding name. Trailing CR/LF are
                    // trimmed only from the file text, so the console print below shows the
                    // untrimmed buffer. The buffer is not cleared on this path.
                    File.WriteAllText(Program.config.ResponsePath, Program.sb.ToString().TrimEnd('\r', '\n'), System.Text.Encoding.GetEncoding(Program.config.ResponseEncoding));
                }
                else
                {
                    // Appending adds no separator before the new text.
                    File.AppendAllText(Program.config.ResponsePath, Program.sb.ToString().TrimEnd('\r', '\n'), System.Text.Encoding.GetEncoding(Program.config.ResponseEncoding));
                }
            }
            else //UTF-8
            {
                if (overwriteResponseFile)
                {
                    File.WriteAllText(Program.config.ResponsePath, Program.sb.ToString().TrimEnd('\r', '\n'), System.Text.Encoding.UTF8);
                }
                else
                {
                    File.AppendAllText(Program.config.ResponsePath, Program.sb.ToString().TrimEnd('\r', '\n'), System.Text.Encoding.UTF8);
                }

            }

            // This is reached only when saving to a file; /console and errors also print it.
            if (Program.config.WriteToConsole)
            {
                Console.WriteLine(Program.sb);
            }
            return;
        }

        public static void WriteJsonResult(StringBuilder result, JObject obj)
        {
            // JObject.ToString produces indented JSON.
            result.Append(obj.ToString());
            return;
        }

        #region Json
        /// <summary>
        /// Returns whatever CallSingle gives back for the request {"method": method, "params":
        /// parameters}.
        /// </summary>
        public static JToken SendJsonRpcRequest(string method, JObject parameters, string resultBasic = null, bool writeResultApi = true)
        {
            StringBuilder result = new StringBuilder();

            var jsonRequestObject = new JObject { { "method", method }, { "params", parameters } };
               
            WriteJsonResult(result, jsonRequestObject);
            return Program.JsonRpcClient.CallSingle(jsonRequestObject);
        }
        #endregion

    }
}
