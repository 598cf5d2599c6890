/*
 * Works out where output files go and saves a QR image taken from a fiscal response.
 * CheckAndCreateDirectory turns a file path into its parent folder and creates that folder. When
 * it fails, it reports through MessageService, whose error path ends the process. saveQrImage
 * reads the base64 image and the invoice id from a TXT, JSON or CSV response and writes the
 * decoded bytes to qrPath/id.qrFileType. It discards any failure silently.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Reflection;

namespace FiskalizujEXE.support
{
    public class FileManager
    {
        /// <summary>
        /// True only when there is an entry assembly and a file named after its full path plus
        /// ".config" (for example app.exe.config) exists.
        /// </summary>
        public static bool CheckIfConfigExists()
        {
            var entryAssembly = Assembly.GetEntryAssembly();
            return entryAssembly != null && File.Exists(entryAssembly.Location + ".config");
        }

        /// <summary>
        /// Takes a file path, not a directory, and drops everything after the last separator, so it
        /// returns the folder that will hold the file.
        /// </summary>
        public static string CheckAndCreateDirectory(string path)
        {
            try
            {
                var fullPath = path;

                // if it is not a rooted path, return the full path ralative to the current directory.
                // Path.IsPathRooted returns false if a drive or UNC volume is specified without subsequent \, e.g. "C:a.txt".
                if (!Path.IsPathRooted(path))
                {
                    path = Path.Combine(Environment.CurrentDirectory, path);
                    fullPath = Path.GetFullPath(path);
                }

                // Both kinds of slash are normalised to this system's separator first so the
                // directory cut below also finds the last separator in paths like "out/resp.txt",
                // or "/home/u\out\resp.txt" under Mono.
                fullPath = fullPath.Replace('/', '\\').Replace('\\', Path.DirectorySeparatorChar);

                // A path with no separator after normalising makes LastIndexOf return -1, and
                // Substring then throws into the catch below.
                var directory = fullPath.Substring(0, fullPath.LastIndexOf(Path.DirectorySeparatorChar));

                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                return directory;
            }
            catch (Exception e)
            {
                // GenerateErrorResponse writes the error and then ends the process with exit code
                // 1.
                MessageService.GenerateErrorResponse("Dl;ERROR; Error reading folder. " + e.Message);
                return "";
            }
        }

        /// <summary>
        /// An example: qrPath "qr", id "42" and type "png" give qr/42.png as a full path. An
        /// unrecognised responseType leaves both values empty, so nothing is written.
        /// </summary>
        public static void saveQrImage(string invoice, string responseType, string qrPath, string qrFileType)
        {

            var qrCodeBase64 = "";
            var invoiceId = "";
            try
            {
                switch (responseType)
                {
                    case "TXT":
                        // Each line is a "key;value" pair, and a repeated key keeps its last
                        // value. Splitting on '\n' leaves any '\r' on the value, and Trim removes
                        // it.
                        var lines = invoice.Split('\n');
                        foreach (var line in lines)
                        {
                            if (line.StartsWith("QrCodeBase64"))
                            {
                                qrCodeBase64 = line.Split(';')[1].Trim();
                            }
                            if (line.StartsWith("IdOfInvoice"))
                            {
                                invoiceId = line.Split(';')[1].Trim();
                            }
                        }
                        break;
                    case "JSON":
                        // A missing key makes GetValue return null and ToString throw, so the
                        // catch below ends the method without writing.
                        qrCodeBase64 = JObject.Parse(invoice).GetValue("QrCodeBase64").ToString();
                        invoiceId = JObject.Parse(invoice).GetValue("IdOfInvoice").ToString();
                        break;
                    case "CSV":
                        var CSV_lines = invoice.Split('\n');
                        // Only a header row plus one value row is accepted, and a third part
                        // allows a trailing newline. Columns are matched by position, so a value
                        // row shorter than the header throws and the error is swallowed.
                        if (CSV_lines.Length == 2 || CSV_lines.Length == 3)
                        {
                            var headersStr = CSV_lines[0].Split(';');
                            var valuesStr = CSV_lines[1].Split(';');
                            for (int i = 0; i < headersStr.Length; i++)
                            {
                                if (headersStr[i].Trim().Equals("QrCodeBase64"))
                                {
                                    qrCodeBase64 = valuesStr[i].Trim();
                                }
                                if (headersStr[i].Trim().Equals("IdOfInvoice"))
                                {
                                    invoiceId = valuesStr[i].Trim();
                                }
                            }
                        }
                        break;

                }

                if (!String.IsNullOrEmpty(qrCodeBase64) && !String.IsNullOrEmpty(invoiceId))
                {
                    // The trailing slash makes the folder end in a separator, so the prefix test
                    // accepts only files inside it. An id such as "..\x" that resolves elsewhere
                    // is skipped.
                    var qrFolder = Path.GetFullPath(qrPath + "/");
                    var qrFilePath = Path.GetFullPath(qrPath + "/" + invoiceId + "." + qrFileType);
                    if (!qrFilePath.StartsWith(qrFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    // Invalid base64 throws here, before the file is created.
                    byte[] fileContent = Convert.FromBase64String(qrCodeBase64);
                    // FileMode.Create replaces an existing file for the same invoice id.
                    using (FileStream fs = new FileStream(qrFilePath,
                       FileMode.Create))
                    {
                        // Set the stream position to the beginning of the file.
                        fs.Position = 0;
                        fs.Write(fileContent, 0, fileContent.Length);
                        fs.Flush();
                    }
                }
            }
            catch (Exception)
            {
                //probably qr code not sent
            }
        }
    }
}
