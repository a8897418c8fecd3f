// The short example that plays the test host: it reads a sequence file and runs its steps in order
// against one SwDownloadTest. See README.md for the sequence format.
namespace SwDownload.Example
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using QC.QTMDotNetKernelInterface;

    public static class Program
    {
        /// <summary>
        /// Enums parse by member name (for example "Yes" for SelectOption), and Enum.Parse also
        /// takes a numeric string. Other types use the invariant culture, so "1.5" reads the same
        /// whatever the machine's locale.
        /// </summary>
        static object Convert(string text, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- SEQUENCE_FILE");
                // Exit code 2 marks wrong usage; a run that reaches the end returns 0 even if
                // steps failed.
                return 2;
            }
            // A single instance serves the whole file, so fields set by earlier lines and the
            // phone connection carry into later steps.
            var test = new SwDownloadTest();
            foreach (string line in File.ReadAllLines(args[0]).Select(line => line.Trim()))
            {
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                try
                {
                    // A NAME=value line sets the SwDownloadTest public field of that name,
                    // converted to the field's type (for example iPortNumber=3). Any other name
                    // becomes a host global variable, kept as text.
                    Match setting = Regex.Match(line, @"^(\w+)=(.*)$");
                    if (setting.Success)
                    {
                        string name = setting.Groups[1].Value, value = setting.Groups[2].Value;
                        FieldInfo field = typeof(SwDownloadTest).GetField(name);
                        if (field != null)
                        {
                            field.SetValue(test, Convert(value, field.FieldType));
                        }
                        else
                        {
                            GlobalVariable.SetGlobalVariable(name, value);
                        }
                        continue;
                    }
                    // Splits on whitespace but keeps double-quoted text as one word and strips the
                    // quotes: Step "a b" 3 gives Step, a b and 3.
                    string[] words = Regex.Matches(line, "\"[^\"]*\"|\\S+").Select(word => word.Value.Trim('"')).ToArray();
                    // GetMethod(string) finds public methods only, and throws
                    // AmbiguousMatchException for an overloaded name; the catch below reports that
                    // like any other error.
                    MethodInfo method = typeof(SwDownloadTest).GetMethod(words[0]);
                    if (method == null)
                    {
                        throw new Exception("no step named " + words[0]);
                    }
                    ParameterInfo[] parameters = method.GetParameters();
                    // Out parameters take no word on the line; their values are printed after the
                    // call.
                    ParameterInfo[] inputs = parameters.Where(parameter => !parameter.IsOut).ToArray();
                    if (inputs.Length != words.Length - 1)
                    {
                        throw new Exception(string.Format("{0} takes {1} arguments: {2}", method.Name, inputs.Length, string.Join(" ", inputs.Select(parameter => parameter.Name))));
                    }
                    int next = 1;
                    // The words fill the non-out parameters in declaration order, and the out
                    // slots stay null until Invoke writes the results back into this array.
                    object[] arguments = parameters.Select(parameter => parameter.IsOut ? null : Convert(words[next++], parameter.ParameterType)).ToArray();
                    object result = method.Invoke(test, arguments);
                    string outs = string.Concat(parameters.Where(parameter => parameter.IsOut).Select(parameter => string.Format(" {0}={1}", parameter.Name, arguments[parameter.Position])));
                    Console.WriteLine("{0}: {1}{2} SwDownloadErrCode={3}", method.Name, result, outs, test.SwDownloadErrCode);
                }
                catch (Exception ex)
                {
                    // Invoke wraps a step's exception in TargetInvocationException, so the inner
                    // message is the useful one. The loop then goes on with the next line.
                    Console.WriteLine("error in '{0}': {1}", line, (ex.InnerException ?? ex).Message);
                }
            }
            return 0;
        }
    }
}
