/*
 * Parses command-line switches into static settings, obtains an image, and runs an OcrPipeline
 * whose result becomes the process exit code. Switches are recognised by comparing each argument
 * with strings from Resources.StringTable. A switch that takes a value arms a flag, and the next
 * plain argument fills that setting. The pipeline runs only after Main has filled the shared
 * statics, including ImageStream when no SourceName is set.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Text;

namespace Exporting
{
    class ImageExporter
    {
        public static string SourceName = null, LanguageTag = null, OutputPath = null;
        public static bool HasOutputPath = false, PerLine = false;
        public static MemoryStream ImageStream;
        public static int ExitCode = 0;

        static int Main(string[] args)
        {
            bool expectSource = false, expectOutput = false, expectLanguageTag = false;
            // Each switch clears the other pending flags, so after two switches in a row a
            // following value goes only to the second one. A setting given more than once keeps
            // its last value.
            foreach (var arg in args)
            {
                if (Resources.StringTable.GetString0().Equals(arg))
                {
                    expectSource = false; expectOutput = false;
                    expectLanguageTag = true;
                }
                else if (Resources.StringTable.GetString1().Equals(arg))
                {
                    expectSource = false; expectOutput = false; expectLanguageTag = false;
                    PerLine = true;
                }
                else if (Resources.StringTable.GetString3().Equals(arg) || Resources.StringTable.GetString2().Equals(arg))
                {
                    PrintUsage(Assembly.GetExecutingAssembly().GetName().Name);
                    return ExitCode;
                }
                else
                {
                    if (expectSource)
                    {
                        SourceName = arg;
                        expectSource = false;
                    }
                    if (expectOutput)
                    {
                        OutputPath = arg;
                        HasOutputPath = true;
                        expectOutput = false;
                    }
                    if (expectLanguageTag)
                    {
                        LanguageTag = arg;
                        expectLanguageTag = false;
                    }
                }
            }
            // With no source name the image is read from standard input. Saving it as Bmp hands
            // the pipeline one fixed format, whatever format was piped in.
            if (SourceName == null)
            { 
            using (var bitmap = new Bitmap(Console.OpenStandardInput()))
            {
                ImageStream = new MemoryStream();
                bitmap.Save(ImageStream, ImageFormat.Bmp);
            }
            }
            // Wait blocks Main until the asynchronous pipeline finishes, so ExitCode is read only
            // after processing could have changed it.
            new OcrPipeline().ProcessAsync().Wait();
            return ExitCode;
        }
        private static void PrintUsage(string name)
        {
            var builder = new StringBuilder();
            // The assembly name is placed between the first two table strings, and the remaining
            // strings follow in table order.
            builder.Append(Resources.StringTable.GetString4()).Append(name).Append(Resources.StringTable.GetString5()).Append(Resources.StringTable.GetString6());
			builder.Append(Resources.StringTable.GetString7());
			builder.Append(Resources.StringTable.GetString8());
			builder.Append(Resources.StringTable.GetString9());
            Console.WriteLine(builder);
        }
    }
}
