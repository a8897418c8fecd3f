// Stand-in for the test host's kernel interface (QTM), which loads the steps and calls them one at a
// time. The host can't be had here: this file holds only what the steps use, the attributes that
// describe a step and the host's global variables.
namespace QC.QTMDotNetKernelInterface
{
    using System;
    using System.Collections.Concurrent;

    [AttributeUsage(AttributeTargets.Method)]
    public class QTMTestAttribute : Attribute
    {
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class QTMParameterAttribute : Attribute
    {
        public string ArgumentName { get; set; }
        public string DefaultValue { get; set; }
        public string Description { get; set; }
    }

    public static class GlobalVariable
    {
        static readonly ConcurrentDictionary<string, string> variables = new ConcurrentDictionary<string, string>();

        // Gives the value the host set, or "" when it set none.
        public static void GetGlobalVariable(string name, out string value)
        {
            if (!variables.TryGetValue(name, out value))
            {
                value = "";
            }
        }

        public static void SetGlobalVariable(string name, string value)
        {
            variables[name] = value;
        }
    }
}
