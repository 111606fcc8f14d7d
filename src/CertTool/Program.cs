/*
 * Entry point that parses a command verb with CommandLine, runs the matching Commands method and
 * writes its result to standard output as one encoded CommandResult. Program.StdOut is opened in
 * HandleResult before the command runs, so batch commands can stream progress records on the same
 * stream ahead of the final record. Logging goes through the shared static Serilog logger to a
 * daily rolling file.
 */
using System;
using System.IO;
using System.Linq;
using CommandLine;
using Serilog;

namespace Melsano.Cylenor.CertTool
{
    class BaseOptions
    {
        /// <summary>
        /// With this switch the result is written as raw JSON; without it, as one base64 line.
        /// </summary>
        [Option('t', "out-plain-text")]
        public bool OutputPlainText { get; set; }
    }

    [Verb("add")]
    class AddOptions : AddBatchOptions
    {
        [Option('i', "key-id", Required = true)]
        public string KeyId { get; set; }

        [Value(0, Required = true)]
        public string Content { get; set; }
    }

    [Verb("add-batch")]
    class AddBatchOptions : BaseOptions
    {
        [Option('e', "key-id-prefix")]
        public string Prefix { get; set; }

        [Option('p', "provider", Required = true)]
        public string Provider { get; set; }

        [Option('f', "force")]
        public bool ForceOverwrite { get; set; }
    }


    [Verb("get")]
    class GetOptions : BaseOptions
    {
        [Option('i', "key-id", Required = true)]
        public string KeyId { get; set; }

        [Option('p', "provider")]
        public string Provider { get; set; }


        [Option('l', "fill-content")]
        public bool FillCertContent { get; set; }

        [Option('k', "fill-public-key")]
        public bool FillPublicKey { get; set; }
    }

    [Verb("decode")]
    class DecodeOptions : BaseOptions
    {
        [Value(0, Required = true)]
        public string Content { get; set; }

        [Option('i', "key-id")]
        public string KeyId { get; set; }

        [Option('e', "key-id-prefix", Required = false)]
        public string Prefix { get; set; }
    }

    [Verb("decode-batch")]
    class DecodeBatchOptions : BaseOptions
    {
        [Option('e', "key-id-prefix", Required = false)]
        public string Prefix { get; set; }
    }

    [Verb("remove")]
    class RemoveOptions : BaseOptions
    {
        [Option('p', "provider")]
        public string Provider { get; set; }

        [Option('i', "key-id", Required = false)]
        public string KeyId { get; set; }

        [Option('c', "content", Required = false)]
        public string Content { get; set; }
    }

    [Verb("list")]
    class ListOptions : BaseOptions
    {
        [Option('p', "provider")]
        public string Provider { get; set; }

        [Option('e', "key-id-prefix")]
        public string Prefix { get; set; }


        [Option('l', "fill-content")]
        public bool FillCertContent { get; set; }

        [Option('k', "fill-public-key")]
        public bool FillPublicKey { get; set; }
    }

    [Verb("test")]
    class TestOptions : BaseOptions
    {
        [Option('p', "provider")]
        public string Provider { get; set; }
    }

    class Program
    {
        public static Stream StdOut = null;
        public static Serilog.Core.Logger Logger = null;

        static void Main(string[] args)
        {
            // The size limit is 1024 * 1024 * 1024 bytes, 1 GiB per file. With a daily interval
            // Serilog inserts the date into the file name.
            Logger = new LoggerConfiguration()
                .WriteTo.File(
                    Path.Combine(Path.GetTempPath(), "SafeID Desktop", "CertTool_.log"),
                    Serilog.Events.LogEventLevel.Verbose,
                    rollingInterval: RollingInterval.Day,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1024 * 1024 * 1024)
                .CreateLogger();

            Logger.Information("-------------------------------");
            Logger.Information("Start");
            // Arguments are logged verbatim, including any certificate content passed on the
            // command line.
            Logger.Information("Args: " + string.Join(" ", args));

            // Parse errors map to 1 without running a command or writing a result record.
            Parser.Default.ParseArguments<AddOptions, AddBatchOptions, GetOptions, DecodeOptions, DecodeBatchOptions, RemoveOptions, ListOptions, TestOptions>(args)
              .MapResult(
                (AddOptions o) => HandleResult(o, () => Commands.RunAdd(o)),
                (AddBatchOptions o) => HandleResult(o, () => Commands.RunAddBatch(o)),
                (GetOptions o) => HandleResult(o, () => Commands.RunGet(o)),
                (DecodeOptions o) => HandleResult(o, () => Commands.RunDecode(o)),
                (DecodeBatchOptions o) => HandleResult(o, () => Commands.RunDecodeBatch(o)),
                (RemoveOptions o) => HandleResult(o, () => Commands.RunRemove(o)),
                (ListOptions o) => HandleResult(o, () => Commands.RunList(o)),
                (TestOptions o) => HandleResult(o, () => Commands.RunTest(o)),
                errs => 1);
        }

        /// <summary>
        /// Runs one command and writes exactly one closing record. Done is set before the action,
        /// so it is true even on failure; a thrown exception leaves Success false and puts its full
        /// text into Error. Always returns 0, so failure shows only in the record.
        /// </summary>
        private static int HandleResult(BaseOptions options, Func<object> action)
        {
            // Assigning the static StdOut here is what lets Commands write progress records; the
            // stream is disposed when this block ends.
            using (StdOut = Console.OpenStandardOutput())
            {
                var result = new CommandResult();

                try
                {
                    result.Done = true;
                    result.Result = action();
                    result.Success = true;
                }
                catch (Exception e)
                {
                    result.Error = $"{e}";
                    Logger.Error(e, "Error on action invoke");
                }

                Logger.Information($"Writing result (pt: {options.OutputPlainText})");

                var bytes = Util.EncodeResult(result, options.OutputPlainText);
                StdOut.Write(bytes, 0, bytes.Length);
            }
            Logger.Information("End");
            return 0;
        }
    }
}
