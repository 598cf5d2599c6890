/*
 * Parses the command line into the fields below and then runs the request that the first argument
 * names. The constructor first scans every argument for slash switches that set Program.config
 * output flags, then dispatches on args[0]. The invoice variants read a mode and the prefixed
 * parameters and call Process.RegisterInvoice. "register" logs in the device session through
 * CookieStore and then sends a cash deposit. "version" asks the JSON-RPC server for its version.
 * After a request, MessageService.CreateResponse is called, and every failure is passed to
 * MessageService.GenerateErrorResponse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using FiskalizujDll;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiskalizujEXE.support
{
    public class CmdArgs
    {
        /// <summary>
        /// Holds the first argument lower-cased with hyphens removed, so "invoice-sum" becomes
        /// "invoicesum", which is the form getTypeOfRequest matches.
        /// </summary>
        public string demandType { get; set; }
        /// <summary>
        /// Holds the second argument upper-cased; getMode maps only TEST and PROD, and treats
        /// anything else as TEST.
        /// </summary>
        public string mode { get; set; }
        public string filePath { get; set; }
        /// <summary>
        /// Holds the upper-cased extension from F# or the type given in S#. It picks the parser in
        /// registerCashDepositRequest and the request format passed to Process.
        /// </summary>
        public string fileType { get; set; }
        public string responseType { get; set; }
        /// <summary>
        /// Holds the request body: the F# file's lines with "//" comments stripped, or the S# text
        /// with literal \n sequences turned into line breaks.
        /// </summary>
        public string optParam { get; set; }
        public bool console { get; set; }
        public bool stdout { get; set; }
        public bool debug { get; set; }
        public bool createQr { get; set; }
        /// <summary>
        /// Defaults to 3 for invoice requests and is overridden by QRS#.
        /// </summary>
        public int qrSize { get; set; }
        public string qrFormat { get; set; }
        public string qrPath { get; set; }

        public CmdArgs(string[] args)
        {
            // SaveToFile is set before the switches are read, so it stays true unless /stdout
            // turns it off.
            Program.config.SaveToFile = true;
            if (args.Length == 0)
                MessageService.GenerateErrorResponse(Const.InvalidArgMessage);
            else
            {
                // The switches are checked as a set, so their position and any repeats do not
                // matter. This runs before dispatch, so the output flags are in place for every
                // command.
                ValidateParams(new HashSet<string>(args));

                switch (args[0])
                {
                    case "invoice":
                    case "invoice-s":
                    case "invoice-sum":
                    case "invoice-c":
                    case "invoice-b":
                        // For example, "invoice-s" becomes "invoices".
                        demandType = args[0].ToLower().Replace("-", "");
                        // Without a mode the usage message is the answer, as with no arguments.
                        if (args.Length < 2)
                            MessageService.GenerateErrorResponse(Const.InvalidArgMessage);
                        mode = args[1].ToUpper();
                        // These QR defaults are set before ValidateArgs runs, so QRS#, QRF# and
                        // QRP# arguments can override them.
                        createQr = false;
                        qrPath = "";
                        qrSize = 3;
                        qrFormat = "PNG";
                        // Every argument passes through, including the demand type and mode. Only
                        // arguments with a known prefix take effect, and a later argument with the
                        // same prefix overwrites an earlier one.
                        foreach (var parameter in args)
                            ValidateArgs(parameter);
                        // A ResponseFormat in the configuration wins; otherwise the response uses
                        // the same format as the request.
                        responseType = string.IsNullOrEmpty(Program.config.ResponseFormat)
                            ? fileType
                            : Program.config.ResponseFormat;
                        registerInvoiceRequest();
                        MessageService.CreateResponse();
                        break;
                    case "register":
                        // Logs in and stores the device session before the deposit parameters are
                        // read.
                        CookieStore.generateCookie();
                        foreach (var parameter in args)
                            ValidateArgs(parameter);
                        registerCashDepositRequest();
                        MessageService.CreateResponse();
                        break;
                    case "version":
                        try
                        {
                            // A client is built for this one call against the configured JSON-RPC
                            // URL.
                            Program.JsonRpcClient =
                                new D3.Client.JsonRpcClient(Program.config.ServerJsonRpcUrl);
                            JObject obj = new JObject();
                            obj.Add("id", "fiskalizuj");
                            // Sends the request with "id" set to "fiskalizuj". A null token is
                            // reported as a parse error; otherwise the reply shows the assembly
                            // version next to the server's value.
                            JToken token = MessageService.SendJsonRpcRequest("AutoUpdate.GetVersion", obj);

                            if (token == null)
                            {
                                MessageService.CreateResponse(
                                    "Version;ERROR; Error parsing Json object!",
                                    false, true);
                                break;
                            }

                            MessageService.CreateResponse("Version;OK; Current:" +
                                                          System.Reflection.Assembly
                                                              .GetCallingAssembly().GetName()
                                                              .Version +
                                                          ";Actual: " + token, false, true);
                        }
                        catch (Exception e)
                        {
                            MessageService.GenerateErrorResponse(e.Message,
                                "Internal program exception thrown!");
                        }

                        break;
                    default:
                        // An unknown demand type gets the usage message.
                        MessageService.GenerateErrorResponse(Const.InvalidArgMessage);
                        break;
                }
            }
        }


        /// <summary>
        /// The checks run in the order console, stdout, debug. So with /stdout and /debug together,
        /// SaveToFile ends up true, because /debug is applied last. /console and /stdout both turn
        /// on console writing.
        /// </summary>
        public void ValidateParams(ICollection<string> p)
        {
            if (p.Contains("/console"))
            {
                console = true;
                Program.config.WriteToConsole = true;
                Program.config.SaveToFile = true;
            }

            if (p.Contains("/stdout"))
            {
                stdout = true;
                Program.config.WriteToConsole = true;
                Program.config.SaveToFile = false;
            }

            if (p.Contains("/debug"))
            {
                debug = true;
                Program.config.SaveToFile = true;
            }
        }

        /// <summary>
        /// Applies one argument by its prefix and ignores arguments without a known prefix. None of
        /// the prefixes starts another one, so at most one branch acts on a given argument. Each
        /// error path reports the problem and returns.
        /// </summary>
        private void ValidateArgs(string p)
        {
            if (p.StartsWith("F#"))
                try
                {
                    // An F# with nothing after the '#' is ignored and leaves filePath unset.
                    if (!p.Split('#')[1].Trim().Equals(""))
                    {
                        filePath = p.Split('#')[1].Trim();
                        // For example, "F#C:\in\inv.json" gives fileType "JSON", which must appear
                        // in Const.FileTypes.
                        fileType = Path.GetExtension(filePath).ToUpper().Replace(".", "");
                        if (Const.FileTypes.Contains(fileType))
                        {
                            if (File.Exists(filePath))
                            {
                                string[] allLines = File.ReadAllLines(filePath);
                                var content = new StringBuilder();

                                foreach (string s in allLines)
                                {
                                    // Whole-line comments are dropped entirely.
                                    if (!s.Trim().StartsWith("//"))
                                    {
                                        //Allows for comments to be written after a request in the given file
                                        //Example comment:    MessageId;123456;   // This is comment
                                        if (s.Contains("//"))
                                        {
                                            // The text before the first "//" is kept and trimmed.
                                            // Any "//" inside a value also cuts the line at that
                                            // point.
                                            content.Append(s.Substring(0, s.IndexOf("//")).Trim());
                                            content.Append(Environment.NewLine);
                                        }
                                        else
                                        {
                                            // Lines without "//" are kept as they are, untrimmed.
                                            content.Append(s);
                                            content.Append(Environment.NewLine);
                                        }
                                    }
                                }

                                // Each kept line ends with Environment.NewLine, so the body always
                                // ends with a line break; the CSV row-count check allows for this.
                                optParam = content.ToString();
                            }
                            else
                            {
                                MessageService.GenerateErrorResponse("Dl;ERROR; File " + filePath +
                                                                     " does not exist!");
                                return;
                            }
                        }
                        else
                        {
                            MessageService.GenerateErrorResponse(
                                "Dl;ERROR; Not valid file type. Valid types are TXT, CSV, JSON .");
                            return;
                        }
                    }
                }
                catch (Exception e)
                {
                    MessageService.GenerateErrorResponse("Dl;ERROR; " + e.Message);
                    return;
                }

            if (p.StartsWith("S#"))
            {
                // The expected form is S#<type>#<text>, and the text is the third '#'-separated
                // piece. For example, "S#TXT#Mode;TEST\nDepoIznosGot;10" gives fileType "TXT".
                optParam = p.Split('#')[2].Trim();
                // The type is compared before upper-casing, so only the upper-case names in
                // Const.FileTypes are accepted.
                if (Const.FileTypes.Contains(p.Split('#')[1].Trim()))
                {
                    fileType = p.Split('#')[1].ToUpper();
                    // Turns literal backslash-n pairs into real line breaks, so the parsers can
                    // split the text into lines.
                    optParam = optParam.Replace("\\n", Environment.NewLine);
                }
                else
                {
                    MessageService.GenerateErrorResponse(
                        "Dl;ERROR; Not valid file type. Valid types are TXT, CSV, JSON .");
                    return;
                }
            }

            if (p.StartsWith("QRF#"))
            {
                // An unsupported QR format is ignored without an error, and the previous format
                // stays in use.
                string newQrFormat = p.Split('#')[1].Trim().ToUpper();
                if (Const.QrFileTypes.Contains(newQrFormat))
                {
                    qrFormat = newQrFormat;
                }
            }

            if (p.StartsWith("QRS#"))
                try
                {
                    // A non-numeric size makes int.Parse throw, and the catch reports it.
                    qrSize = int.Parse(p.Split('#')[1].Trim());
                }
                catch (Exception e)
                {
                    MessageService.GenerateErrorResponse("Dl;ERROR; " + e.Message);
                    return;
                }

            if (p.StartsWith("QRP#"))
                try
                {
                    // QRP# only switches QR creation on. The text after the '#' is not read here;
                    // the image folder comes from config.ResponsePath in registerInvoiceRequest.
                    createQr = true;
                }
                catch (Exception e)
                {
                    MessageService.GenerateErrorResponse("Dl;ERROR; " + e.Message);
                    return;
                }

            if (p.StartsWith("DT#"))
                try
                {
                    // Overrides the configured timeout that registerInvoiceRequest passes to
                    // Process.RegisterInvoice.
                    Program.config.RequestTimeout = int.Parse(p.Split('#')[1].Trim());
                }
                catch (Exception e)
                {
                    MessageService.GenerateErrorResponse("Dl;ERROR; " + e.Message);
                    return;
                }

            if (p.StartsWith("RF#"))
            {
                try
                {
                    // An empty result from CheckAndCreateDirectory is treated as an invalid path.
                    string validDir = FileManager.CheckAndCreateDirectory(p.Split('#')[1].Trim());
                    if (!validDir.Equals(""))
                    {
                        // The file name in the argument is appended after a backslash. If the
                        // argument has no file-name part, "STResponse.txt" is used instead.
                        string fileName = Path.GetFileName(p.Split('#')[1].Trim());
                        Program.config.ResponsePath = validDir +
                                                      (!string.IsNullOrEmpty(fileName)
                                                          ? "\\" + fileName
                                                          : "\\STResponse.txt");
                    }
                    else
                    {
                        MessageService.GenerateErrorResponse(
                            "Dl;ERROR; Given Path for RF is not valid : " + p.Split('#')[1].Trim());
                        return;
                    }
                }
                catch (Exception e)
                {
                    MessageService.GenerateErrorResponse("Dl;ERROR; " + e.Message);
                }
            }
        }

        /// <summary>
        /// Reads the five deposit fields from optParam in the format that fileType names. It passes
        /// them, with the configured EnuId, to Process.RegisterCashDeposit and appends the result
        /// to Program.sb. Fields the input does not supply keep their defaults: empty strings, the
        /// current time and zero. If no F# or S# argument set fileType, the first Equals throws and
        /// the catch reports it.
        /// </summary>
        private void registerCashDepositRequest()
        {
            string Mode = "";
            string DepoTipNakDostave = "";
            DateTime DepoDatVrijProm = DateTime.Now;
            string DepoOperacija = "";
            Decimal DepoIznosGot = 0;

            try
            {
                if (fileType.Equals("JSON"))
                {
                    // All five keys are required here. A missing key gives null from GetValue, so
                    // ToString throws and the catch reports the error.
                    var json = JObject.Parse(optParam);

                    Mode = json.GetValue("Mode").ToString();
                    DepoTipNakDostave = json.GetValue("DepoTipNakDostave").ToString().ToUpper();
                    DepoDatVrijProm = Convert.ToDateTime(json.GetValue("DepoDatVrijProm").ToString());
                    DepoOperacija = json.GetValue("DepoOperacija").ToString();
                    // The invariant culture makes "12.50" mean twelve and a half, whatever the
                    // machine's locale is.
                    DepoIznosGot = Convert.ToDecimal(json.GetValue("DepoIznosGot"),
                        CultureInfo.InvariantCulture);
                }

                if (fileType.Equals("TXT"))
                {
                    // Each line has the form "Key;Value". Matching uses Contains, so a later line
                    // mentioning the same key overwrites the value. For example,
                    // "DepoIznosGot;12.50" gives 12.50m.
                    var lines = optParam.Split('\n');
                    foreach (var l in lines)
                    {
                        if (l.Contains("Mode"))
                            Mode = l.Split(';')[1].Trim();
                        if (l.Contains("DepoTipNakDostave"))
                            DepoTipNakDostave = l.Split(';')[1].Trim();
                        if (l.Contains("DepoDatVrijProm"))
                            DepoDatVrijProm = Convert.ToDateTime(l.Split(';')[1]);
                        if (l.Contains("DepoOperacija"))
                            DepoOperacija = l.Split(';')[1].ToUpper().Trim();
                        if (l.Contains("DepoIznosGot"))
                            DepoIznosGot = Convert.ToDecimal(l.Split(';')[1],
                                CultureInfo.InvariantCulture);
                    }
                }

                if (fileType.Equals("CSV"))
                {
                    var lines = optParam.Split('\n');
                    // Expects a header row and a value row; a third piece is allowed for the empty
                    // text after a trailing line break. For example,
                    // "Mode;DepoIznosGot\nTEST;10\n" splits into three pieces.
                    if (lines.Length == 2 || lines.Length == 3)
                    {
                        var column = lines[0].Split(';');
                        var value = lines[1].Split(';');

                        // Columns are matched by their exact trimmed name, and each is read from
                        // the value at the same index.
                        for (var i = 0; i < column.Length; i++)
                        {
                            if (column[i].Trim().Equals("Mode"))
                                Mode = value[i].Trim();
                            if (column[i].Trim().Equals("DepoTipNakDostave"))
                                DepoTipNakDostave = value[i].Trim();
                            if (column[i].Trim().Equals("DepoDatVrijProm"))
                                DepoDatVrijProm = Convert.ToDateTime(value[i].Trim());
                            if (column[i].Trim().Equals("DepoOperacija"))
                                DepoOperacija = value[i].Trim();
                            if (column[i].Trim().Equals("DepoIznosGot"))
                                DepoIznosGot = Convert.ToDecimal(value[i].Trim(),
                                    CultureInfo.InvariantCulture);
                        }
                    }
                    else
                    {
                        MessageService.GenerateErrorResponse(
                            "Dl;ERROR; CSV must contain 2 rows (column names and values).");
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                MessageService.GenerateErrorResponse("Dl;ERROR; " + e.Message);
                return;
            }

            // An unknown or null fileType is sent as TXT by getFormat.
            Program.sb.Append(new Process().RegisterCashDeposit(getFormat(fileType), Mode,
                Program.config.EnuId,
                DepoTipNakDostave, DepoDatVrijProm, DepoOperacija, DepoIznosGot));
        }

        private void registerInvoiceRequest()
        {
            // Clears anything already in the shared buffer, so it holds only this invoice's
            // response.
            if (Program.sb.Length != 0)
                Program.sb = new StringBuilder();

            var response = new Process().RegisterInvoice(getFormat(fileType), getFormat(responseType),
                getMode(mode),
                Program.config.EnuId, optParam, getTypeOfRequest(demandType), qrSize, qrFormat,
                Program.config.RequestTimeout);

            Program.sb.Append(response);

            // Saves the QR image from the response into the folder derived from the configured
            // response path, in the chosen QR format.
            if (createQr)
            {
                qrPath = FileManager.CheckAndCreateDirectory(Program.config.ResponsePath);
                FileManager.saveQrImage(response, responseType, qrPath, qrFormat);
            }
        }

        /// <summary>
        /// Unknown or null values fall back to TXT.
        /// </summary>
        private static Process.Format getFormat(string value)
        {
            switch (value)
            {
                case "CSV":
                    return Process.Format.CSV;
                case "JSON":
                    return Process.Format.JSON;
                case "TXT":
                    return Process.Format.TXT;
                default:
                    return Process.Format.TXT;
            }
        }

        /// <summary>
        /// Unknown or null values fall back to TEST.
        /// </summary>
        private static Process.Mode getMode(string value)
        {
            switch (value)
            {
                case "TEST":
                    return Process.Mode.TEST;
                case "PROD":
                    return Process.Mode.PROD;
                default:
                    return Process.Mode.TEST;
            }
        }

        /// <summary>
        /// Matches the hyphen-free lower-case demand types; anything else is treated as a plain
        /// invoice.
        /// </summary>
        private static Process.TypeOfRequest getTypeOfRequest(string value)
        {
            switch (value)
            {
                case "invoice":
                    return Process.TypeOfRequest.invoice;
                case "invoices":
                    return Process.TypeOfRequest.invoices;
                case "invoicesum":
                    return Process.TypeOfRequest.invoicesum;
                case "invoicec":
                    return Process.TypeOfRequest.invoicec;
                case "invoiceb":
                    return Process.TypeOfRequest.invoiceb;
                default:
                    return Process.TypeOfRequest.invoice;
            }
        }
    }
}
