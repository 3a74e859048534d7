using System.Collections.Generic;
namespace Aoc
{
    /// <summary>
    /// The command line, split into the options of a spec and the other arguments.
    /// </summary>
    public static class Args
    {
        public static Dictionary<string, string> Opt { get; private set; } = new Dictionary<string, string>();
        public static List<string> List { get; private set; } = new List<string>();

        /// <summary>
        /// The spec lists the options, split on ';', for example "-?; -out :s;". An option marked
        /// ':s' takes the next argument as its value, or "" when it is the last argument. Every
        /// argument that is not a listed option goes into List, in order.
        /// </summary>
        public static void ProcessOptions(string[] args, string spec)
        {
            var withValue = new Dictionary<string, bool>();
            foreach (var entry in spec.Split(';'))
            {
                string name = entry.Trim();
                bool takesValue = name.EndsWith(":s");
                if (takesValue)
                    name = name.Substring(0, name.Length - 2).Trim();
                if (name.Length > 0)
                    withValue[name] = takesValue;
            }

            Opt = new Dictionary<string, string>();
            List = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                bool takesValue;
                if (!withValue.TryGetValue(args[i], out takesValue))
                    List.Add(args[i]);
                else if (takesValue && i + 1 < args.Length)
                    Opt[args[i]] = args[++i];
                else
                    Opt[args[i]] = "";
            }
        }

        /// <summary>
        /// True when the option was given.
        /// </summary>
        public static bool bopt(string name)
        {
            return Opt.ContainsKey(name);
        }
    }
}
