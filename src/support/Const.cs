/*
 * Shared constants: accepted request formats, accepted QR image formats for QRF#, and the usage
 * text returned for invalid arguments.
 */
using System.Collections.Generic;

namespace FiskalizujEXE.support
{
    public static class Const
    {
        /// <summary>
        /// Compared case-sensitively; CmdArgs upper-cases F# extensions before checking.
        /// </summary>
        public static List<string> FileTypes = new List<string> {"TXT", "CSV", "JSON"};
        public static List<string> QrFileTypes = new List<string> {"PNG", "JPG", "IMG", "GIF", "WMF", "TIFF"};

        public static string InvalidArgMessage =
            "ERROR; Argument is invalid! Please refer to documentation at https://fiscal-docs.example/fiscal/fiskalniKonektor . " +
            "FISKALIZUJ.EXE <DemandType> <Mode> F#<InvFile>|S#<InvString> [RF#<ResponseFile>] [QRS#<Size>] [QRF#<Format>] [QRP#<Path>] [DT#<NumberOfSeconds>] [/debug] [/console] [/stdout] [/UI]";
    }
}
