using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using D3.Client;
using Newtonsoft.Json.Linq;
using QRCoder;

namespace FiskalizujDll
{
    /// <summary>
    /// Registers invoices and cash deposits with the fiscal server over JSON-RPC and gives back the
    /// server's answer as response text. Errors come back as text in the same format, never thrown.
    /// </summary>
    public class Process
    {
        public enum Format { CSV, JSON, TXT }

        public enum Mode { TEST, PROD }

        public enum TypeOfRequest { invoice, invoices, invoicesum, invoicec, invoiceb }

        private static string _urlRpc;
        private static string _cookiePath;

        /// <summary>
        /// The server's JSON-RPC URL, and the auth cookie path whose folder holds the device
        /// session (device.cookie) that the calls send.
        /// </summary>
        public static void SetUrlRpc(string url, string cookiePath)
        {
            _urlRpc = url;
            _cookiePath = cookiePath;
        }

        /// <summary>
        /// Sends the invoice's fields and returns the server's answer with the QR code of its
        /// verification URL (QrCodeBase64), qrSize pixels a module. The timeout is in milliseconds.
        /// </summary>
        public string RegisterInvoice(Format inputFormat, Format responseFormat, Mode mode, string enuId,
            string invoice, TypeOfRequest typeOfRequest, int qrSize, string qrFormat, int timeout)
        {
            try
            {
                var result = (JObject) Call("Fiscal.RegisterInvoice", new Dictionary<string, object>
                {
                    { "mode", mode.ToString() },
                    { "enuId", enuId },
                    { "typeOfRequest", typeOfRequest.ToString() },
                    { "invoice", Read(invoice, inputFormat) }
                }, timeout);
                result["QrCodeBase64"] = QrCodeBase64((string) result["VerifyUrl"], qrSize, qrFormat);
                return Write(result, responseFormat);
            }
            catch (Exception e)
            {
                return Error(e.Message, responseFormat);
            }
        }

        public string RegisterCashDeposit(Format format, string mode, string enuId, string depoTipNakDostave,
            DateTime depoDatVrijProm, string depoOperacija, decimal depoIznosGot)
        {
            try
            {
                var result = (JObject) Call("Fiscal.RegisterCashDeposit", new Dictionary<string, object>
                {
                    { "mode", mode },
                    { "enuId", enuId },
                    { "depoTipNakDostave", depoTipNakDostave },
                    { "depoDatVrijProm", depoDatVrijProm.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss") },
                    { "depoOperacija", depoOperacija },
                    { "depoIznosGot", depoIznosGot }
                });
                return Write(result, format);
            }
            catch (Exception e)
            {
                return Error(e.Message, format);
            }
        }

        private static JToken Call(string method, Dictionary<string, object> parameters, int timeout = 100000)
        {
            var client = new JsonRpcClient(_urlRpc) { Timeout = timeout };
            // The device session that CookieStore keeps beside the auth cookie path.
            string cookieFile = Path.Combine(
                _cookiePath.Substring(0, Math.Max(0, _cookiePath.LastIndexOfAny(new[] { '\\', '/' }))),
                "device.cookie");
            if (File.Exists(cookieFile))
            {
                JObject jo = JObject.Parse(File.ReadAllText(cookieFile));
                client[(string) jo["name"]] = new Cookie((string) jo["name"], (string) jo["value"], (string) jo["path"]);
            }

            return client.CallSingle(method, parameters);
        }

        /// <summary>
        /// TXT "Key;Value;" lines, CSV a header row and a value row split on ';', JSON an object.
        /// </summary>
        private static JObject Read(string text, Format format)
        {
            if (format == Format.JSON)
                return JObject.Parse(text);

            var fields = new JObject();
            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(l => l.Trim() != "").ToArray();
            if (format == Format.CSV)
            {
                if (lines.Length != 2)
                    throw new FormatException("CSV must contain 2 rows (column names and values).");
                string[] columns = lines[0].Split(';'), values = lines[1].Split(';');
                for (var i = 0; i < columns.Length; i++)
                    if (columns[i].Trim() != "")
                        fields[columns[i].Trim()] = values[i].Trim();
                return fields;
            }

            foreach (var line in lines)
            {
                var parts = line.Split(';');
                if (parts.Length < 2)
                    throw new FormatException("Line '" + line.Trim() + "' is not Key;Value;");
                fields[parts[0].Trim()] = parts[1].Trim();
            }

            return fields;
        }

        /// <summary>
        /// TXT "Key;Value;" lines, CSV one header row and one value row, JSON an object.
        /// </summary>
        private static string Write(JObject obj, Format format)
        {
            var properties = obj.Properties().ToList();
            switch (format)
            {
                case Format.JSON:
                    return obj.ToString();
                case Format.CSV:
                    return string.Join(";", properties.Select(p => p.Name)) + Environment.NewLine +
                           string.Join(";", properties.Select(p => (string) p.Value));
                default:
                    return string.Concat(properties.Select(p =>
                        p.Name + ";" + (string) p.Value + ";" + Environment.NewLine));
            }
        }

        /// <summary>
        /// The status/reason shape of MessageService.GenerateErrorResponse.
        /// </summary>
        private static string Error(string reason, Format format)
        {
            return Write(new JObject { { "status", "error" }, { "reason", reason } }, format);
        }

        private static string QrCodeBase64(string url, int qrSize, string qrFormat)
        {
            using (var generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M))
            using (var code = new QRCode(data))
            using (Bitmap image = code.GetGraphic(qrSize))
            using (var stream = new MemoryStream())
            {
                // Formats with no encoder in the framework (IMG, WMF) are saved as PNG, as
                // System.Drawing does on Windows.
                image.Save(stream, qrFormat == "JPG" ? ImageFormat.Jpeg
                    : qrFormat == "GIF" ? ImageFormat.Gif
                    : qrFormat == "TIFF" ? ImageFormat.Tiff
                    : ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
