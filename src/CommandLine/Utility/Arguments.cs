using System;
using System.Collections.Generic;

namespace CommandLine.Utility
{
    /// Commandline arguments parser & reader.
    public class Arguments
    {
        // Variables
        private Dictionary<string, string> parameters;

        // Constructor
        public Arguments(string[] args)
        {
            // Switch names are stored lowercased without their leading - or /, while values keep
            // their case. A repeated switch makes Dictionary.Add throw.
            this.parameters = new Dictionary<string, string>();
            int i = 0;
            while (i < args.Length)
            {
                // For each arg
                if (args[i].StartsWith("-") || args[i].StartsWith("/"))
                {
                    // If argument begins with - or /
                    if (i + 1 < args.Length)
                    {
                        // A following argument that starts with - or / counts as the next switch,
                        // so a value such as "-5" cannot be given.
                        if (args[i + 1].StartsWith("-") || args[i + 1].StartsWith("/"))
                        {
                            // begin parameter detected
                            this.parameters.Add(args[i].Substring(1).ToLower(), string.Empty); // add -2 param
                            i++;
                        }
                        else
                        {
                            // value detected
                            this.parameters.Add(args[i].Substring(1).ToLower(), args[i + 1]);
                            i += 2; // add -2 val
                        }
                    }
                    else
                    {
                        // last parameter
                        this.parameters.Add(args[i].Substring(1).ToLower(), string.Empty); // add -2 param
                        i++;
                    }
                }
                else
                {
                    // Arguments not preceded by a switch are dropped.
                    i++; // bypass this value
                    continue;
                }
            }
        }

        // Indexer
        public string this[string param]
        {
            // Returns null for an absent switch and an empty string for one given without a value.
            // HasParameter tells the two apart.
            get
            {
                // Return the value of parameter
                param = param.ToLower();
                if (!this.parameters.ContainsKey(param))
                {
                    return null;
                }
                return this.parameters[param];
            }
        }

        public bool HasParameter(string param)
        {
            // Check if the parameter exist
            param = param.ToLower();
            return this.parameters.ContainsKey(param);
        }

        public int Length()
        {
            // Return number of parameters
            return this.parameters.Count;
        }
    }
}
